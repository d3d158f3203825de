using UnityEngine;


public class Controls : MonoBehaviour
{
    UIScreenManager screenManager;

    // Start is called before the first frame update
    void Start()
    {
        screenManager = GetComponent<UIScreenManager>();
        if (screenManager == null)
        {
            // Requires a UIScreenManager on the same GameObject.
            throw new System.Exception("UIScreenManager is null");
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (Input.GetKeyDown("space"))
        {
            screenManager.NextScreen();
        }

        if (Input.GetKeyDown("escape"))
        {
            // Application.Quit has no effect in the editor.
            Application.Quit();
        }
    }

}
