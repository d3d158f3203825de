/*
 * Holds the start of a session until a hands-up signal is held for a set time. While the state
 * stream reports hands_up as true, a countdown from activationTime runs and fills a progress
 * border on the hand sprite's shader. Once the countdown drops below zero, the call-to-action and
 * shade are hidden, the counter is shown and startAnimationsHook fires once. Any false message
 * resets the countdown and the border. EnableAll restores the idle layout and runs on Start and on
 * every OnEnable, so showing the object again starts over.
 */
using UnityEngine;
using UnityEngine.Events;


public class ActivationControler : MonoBehaviour
{
    [SerializeField] float activationTime = 2f;
    [SerializeField] private StateReceiver stateReceiver;
    [SerializeField] private GameObject ctaActivationParent;
    [SerializeField] private GameObject ctaHandFilled;
    [SerializeField] private GameObject counterParent;
    [SerializeField] private GameObject shadeOverlay;
    private float activationDelta;
    /// <summary>
    /// Set by Activate or by each parsed hands_up message; the countdown advances only while this
    /// is true.
    /// </summary>
    private bool calbetroActivation;

    [SerializeField] private UnityEvent startAnimationsHook;
    [SerializeField] private UnityEvent resetAnimationsHook;

    [System.Serializable]
    public class ActivationMessage
    {
        public bool hands_up;
    }

    /// <summary>
    /// Limits the start actions to one run per activation; EnableAll clears it again.
    /// </summary>
    private bool started = false;

    void EnableAll()
    {
        calbetroActivation = false;
        started = false;

        ctaActivationParent.SetActive(true);
        shadeOverlay.SetActive(true);
        counterParent.SetActive(false);

        activationDelta = activationTime;

        resetAnimationsHook.Invoke();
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
        calbetroActivation = true;
    }

    void Update()
    {

        // Once the countdown is below zero, no more messages are read from the state stream until
        // EnableAll runs.
        if (activationDelta < 0.0)
        {
            if (!started)
            {
                ctaActivationParent.SetActive(false);
                shadeOverlay.SetActive(false);
                counterParent.SetActive(true);

                startAnimationsHook.Invoke();

                started = true;
            }
        }
        else
        {
            if (calbetroActivation)
            {
                activationDelta -= Time.deltaTime;

                // Maps the elapsed fraction from 0..1 to -1..1 for the shader; e.g. activationTime
                // 2 with 0.5 left gives 0.75*2-1 = 0.5.
                float value = Mathf.Max(0.0f, (activationTime - activationDelta) / activationTime) * 2f - 1f;
                ctaHandFilled.GetComponent<SpriteRenderer>().material.SetFloat("_ProgressBorder", value);
            }
            else
            {
                activationDelta = activationTime;
                ctaHandFilled.GetComponent<SpriteRenderer>().material.SetFloat("_ProgressBorder", -1f);
            }

            // At most one queued message is consumed per frame, so a backlog is worked off one
            // frame at a time.
            string message = stateReceiver.ReceiveMessage();
            if (message != null)
            {
                ActivationMessage activationMessage = JsonUtility.FromJson<ActivationMessage>(message);
                calbetroActivation = activationMessage.hands_up;
            }
        }
    }
}
