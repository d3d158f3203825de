/*
 * While enabled, invokes targetFunction every timeout seconds. On the first expiry after each
 * enable, it can also report a timeout event naming the screen through the CommandSender.
 */
using UnityEngine;
using UnityEngine.Events;


public class Timeout : MonoBehaviour
{
    [SerializeField] private CommandSender commandSender;
    [SerializeField] private UnityEvent targetFunction;
    [SerializeField] float timeout = 10.0f;
    float timedelta;
    [SerializeField] string screen;
    bool eventSent = false;
    [SerializeField] bool sendToCalbetro;

    // Start is called before the first frame update
    void Start()
    {
        timedelta = timeout;
    }

    void OnEnable()
    {
        timedelta = timeout;
        eventSent = false;
    }

    // Update is called once per frame
    void Update()
    {

        timedelta -= Time.deltaTime;

        if (timedelta < 0.0)
        {
            if (!eventSent && sendToCalbetro)
            {
                // meta is built as a JSON string; e.g. screen "rules" gives {"screen":"rules"}.
                commandSender.SendEvent("timeout", "{\"screen\":\"" + screen + "\"}");
                eventSent = true;
            }

            targetFunction.Invoke();
            // The timer restarts here, so targetFunction repeats for as long as the object stays
            // enabled.
            timedelta = timeout;
        }
    }
}
