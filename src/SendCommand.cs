/*
 * Queues its configured command on the CommandSender each time this object is enabled, so showing
 * the object sends the command again.
 */
using UnityEngine;
using UnityEngine.UI;

public class SendCommand : MonoBehaviour
{
    [SerializeField] CommandSender.Command command;
    [SerializeField] CommandSender sender;

    void sendCommand()
    {
        if (sender == null)
        {
            throw new System.Exception("Failed to init, sender is null.");
        }

        sender.SendCommand(command);
    }

    private void OnEnable()
    {
        sendCommand();
    }
}
