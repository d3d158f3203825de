/*
 * Counts down countDownTime seconds on screen, showing whole seconds rounded down. At zero it
 * hides its circle and number and advances the UIScreenManager. OnEnable resets the time and
 * restarts the Countdown animation from its first frame at normal speed, so each appearance begins
 * a fresh count.
 */
using UnityEngine;
using TMPro;


public class Counter : MonoBehaviour
{
    public float countDownT;
    public float countDownTime;
    public TMP_Text countDownTimerText;
    [SerializeField] private GameObject countdownCircle;
    [SerializeField] private GameObject countdownNumber;
    [SerializeField] private UIScreenManager manager;
    [SerializeField] private Animator animator;
    void Start()
    {
        countDownT = countDownTime;
        countDownTimerText.text = FormatTime(countDownT);
    }

    void OnEnable()
    {
        Debug.Log("enable Counter");

        countdownCircle.SetActive(true);
        countdownNumber.SetActive(true);

        countDownT = countDownTime;
        countDownTimerText.text = FormatTime(countDownT);

        animator.speed = 1.0f;

        animator.Play("Countdown", 0, 0.0f);
    }

    // Update is called once per frame
    void Update()
    {
        countDownT -= Time.deltaTime;
        if (countDownT > 0)
        {
            countDownTimerText.text = FormatTime(countDownT);
        }
        else
        {
            // The timer is reset here, so if the object stays enabled after NextScreen the
            // countdown runs again.
            countDownT = countDownTime;
            countdownCircle.SetActive(false);
            countdownNumber.SetActive(false);
            manager.NextScreen();
        }
    }

    string FormatTime(float t)
    {
        // Negative times show as 0; e.g. 2.7 shows 2.
        return Mathf.FloorToInt(Mathf.Max(t, 0.0f)).ToString();
    }
}
