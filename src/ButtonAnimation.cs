/*
 * Plays the Animator's Trigger on button clicks and ignores further clicks until ControlBool
 * clears the flag 0.35 seconds later.
 */
using UnityEngine;
using UnityEngine.UI;

public class ButtonAnimation : MonoBehaviour
{
    private Animator animator;
    private bool isClicked = false;

    // Start is called before the first frame update
    void Start()
    {
        animator = GetComponent<Animator>();
        GetComponent<Button>().onClick.AddListener(TaskOnClick);
    }

    void TaskOnClick()
    {
        if (isClicked) return;

        isClicked = true;
        animator.SetTrigger("Trigger");
        // Invoke finds the method by its name string, so renaming ControlBool silently breaks the
        // reset.
        Invoke("ControlBool", 0.35f);
    }

    private void ControlBool()
    {
        isClicked = false;
    }
}
