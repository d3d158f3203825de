/*
 * Keeps one UI screen from the list active at a time. Start activates the screen at
 * currentScreenIndex, and all three public methods go through TransitionToScreen into the
 * Transition coroutine. That coroutine shows the transition object, waits, swaps the active
 * screens, then eases the new screen's anchored position to zero along transitionCurve.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

public class UIScreenManager : MonoBehaviour
{
    public List<GameObject> screens;
    public AnimationCurve transitionCurve;
    public float transitionDuration = 0.5f;

    public GameObject currentScreen;
    [SerializeField] private GameObject transition;
    public int currentScreenIndex = 0;

    void Start()
    {
        // The cursor is hidden only when the variable is exactly "true".
        Cursor.visible = System.Environment.GetEnvironmentVariable("UNITY_HIDE_CURSOR") != "true";
        Application.runInBackground = true;

        if (screens.Count > 0)
        {
            currentScreen = screens[currentScreenIndex];
            currentScreen.SetActive(true);
        }
    }
    public void TransitionToScreen(GameObject newScreen)
    {
        // Skipping the current screen means NextScreen does nothing when the list holds a single
        // screen.
        if (newScreen != null && newScreen != currentScreen)
        {
            // A screen not in the list gives -1, so a later NextScreen wraps to index 0.
            currentScreenIndex = screens.IndexOf(newScreen);
            StartCoroutine(Transition(newScreen));
        }
    }
    private IEnumerator Transition(GameObject newScreen)
    {
        transition.SetActive(true);
        
        yield return new WaitForSeconds(transitionDuration);
        currentScreen.SetActive(false);
        newScreen.SetActive(true);

        currentScreen = newScreen;

        RectTransform newScreenRect = newScreen.GetComponent<RectTransform>();
        Vector2 initialPosition = newScreenRect.anchoredPosition;
        Vector2 targetPosition = Vector2.zero;

        float startTime = Time.time;
        // For example, 0.25 s into a 0.5 s duration gives t = 0.5.
        while (Time.time - startTime < transitionDuration)
        {
            float t = (Time.time - startTime) / transitionDuration;
            Vector2 newPosition = Vector2.Lerp(initialPosition, targetPosition, transitionCurve.Evaluate(t));
            newScreenRect.anchoredPosition = newPosition;

            yield return null;
        }

        // The last frame usually ends before t reaches 1, so this snaps the screen to zero.
        newScreenRect.anchoredPosition = targetPosition;
    }
    
    public void NextScreen()
    {
        currentScreenIndex = (currentScreenIndex + 1) % screens.Count;
        TransitionToScreen(screens[currentScreenIndex]);
    }
    
    public void ResetToCta()
    {
        currentScreenIndex = 0;
        TransitionToScreen(screens[currentScreenIndex]);
    }
}
