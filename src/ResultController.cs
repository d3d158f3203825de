/*
 * Confirms a result by requiring the state stream to report hands_up as true for confirmationTime
 * seconds. Progress is shown on the hand sprite's shader border, and NextScreen is called once
 * when the time runs out. Any false message resets the timer and the border. EnableAll runs on
 * Start and on each OnEnable, so confirmation restarts whenever the object is shown.
 */
using UnityEngine;

public class ResultController : MonoBehaviour
{
    [SerializeField] private StateReceiver stateReceiver;
    [SerializeField] private UIScreenManager manager;
    [SerializeField] private float confirmationTime = 1.0f;
    public GameObject parent;
    private float confirmationDelta;
    private bool calbetroConfirmation;
    [SerializeField] private GameObject ctaHandFilled;

    [System.Serializable]
    public class ConfirmationMessage
    {
        public bool hands_up;
    }
    /// <summary>
    /// Ensures NextScreen is called only once per enable, even though the timer stays below zero
    /// afterwards.
    /// </summary>
    private bool started = false;

    void EnableAll()
    {
        calbetroConfirmation = false;
        started = false;
        confirmationDelta = confirmationTime;
    }

    void Start()
    {
        EnableAll();
    }

    void OnEnable()
    {
        EnableAll();
    }

    public void Activate()
    {
        calbetroConfirmation = true;
    }

    void Update()
    {
        if (confirmationDelta < 0.0)
        {
            if (!started)
            {
                started = true;
                manager.NextScreen();
            }
        }
        else
        {
            if (calbetroConfirmation)
            {
                confirmationDelta -= Time.deltaTime;

                // Maps the elapsed fraction to -1..1; e.g. confirmationTime 1 with 0.25 left gives
                // 0.75*2-1 = 0.5.
                float value = Mathf.Max(0.0f, (confirmationTime - confirmationDelta) / confirmationTime) * 2f - 1f;
                ctaHandFilled.GetComponent<SpriteRenderer>().material.SetFloat("_ProgressBorder", value);
            }
            else
            {
                confirmationDelta = confirmationTime;
                ctaHandFilled.GetComponent<SpriteRenderer>().material.SetFloat("_ProgressBorder", -1f);
            }

            // One queued message is read per frame, and no messages are consumed once the timer
            // has run out.
            string message = stateReceiver.ReceiveMessage();
            if (message != null)
            {
                ConfirmationMessage confirmationMessage = JsonUtility.FromJson<ConfirmationMessage>(message);
                calbetroConfirmation = confirmationMessage.hands_up;
            }
        }
    }
}
