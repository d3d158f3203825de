/*
 * Sends commands and events from the main thread to an external process over TCP. SendCommand and
 * SendEvent only enqueue onto thread-safe queues. A background thread, started by the first
 * instance, connects to serverAddress:serverPort and drains both queues, writing each item as
 * UTF-8 JSON prefixed by its 4-byte length. Later instances destroy themselves, so calls must
 * reach the surviving instance to be sent. Items queued before the connection succeeds wait in the
 * queues.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using UnityEngine;
using System;
using System.Net.Sockets;
using System.Threading;
using System.Text;

public class CommandSender : MonoBehaviour
{
    private ConcurrentQueue<Command> commandQueue = new ConcurrentQueue<Command>();
    private ConcurrentQueue<CommandSender.Event> eventQueue = new ConcurrentQueue<CommandSender.Event>();
    /// <summary>
    /// In CommandToBytes, each value maps to a JSON object whose only field, command, names it.
    /// </summary>
    public enum Command { Activation, Photo, Confirmation };

    [Serializable]
    public class Activation
    {
        public string command = "activation";
        public Activation() { }
    }

    [Serializable]
    public class Photo
    {
        public string command = "photo";
        public Photo() { }
    }

    [Serializable]
    public class Confirmation
    {
        public string command = "confirmation";
        public Confirmation() { }
    }

    [Serializable]
    public class Event
    {
        public string command = "event";
        public string name;
        public string meta;
    }

    /// <summary>
    /// Shared by all instances; the first Start sets it and keeps that component alive across scene
    /// loads.
    /// </summary>
    private static CommandSender INSTANCE = null;

    public string serverAddress = "localhost";
    public int serverPort = 10000;
    private TcpClient socket;
    private Thread clientThread;
    private byte[] data;

    // Start is called before the first frame update
    void Start()
    {
        Instantiate();
    }

    public void SendCommand(Command command) { commandQueue.Enqueue(command); }
    
    public void SendEvent(string name, string meta)
    {
        CommandSender.Event eventData = new CommandSender.Event();
        eventData.name = name;
        eventData.meta = meta;
        eventQueue.Enqueue(eventData);
    }

    private byte[] CommandToBytes(Command command)
    {
        if (command == Command.Activation)
            return Encoding.UTF8.GetBytes(JsonUtility.ToJson(new Activation()));
        else if (command == Command.Photo)
            return Encoding.UTF8.GetBytes(JsonUtility.ToJson(new Photo()));
        else if (command == Command.Confirmation)
            return Encoding.UTF8.GetBytes(JsonUtility.ToJson(new Confirmation()));
        // Reached only for an enum value not listed above.
        return null;
    }

    private void Instantiate()
    {
        if (INSTANCE == null)
        {
            try
            {
                clientThread = new Thread(new ThreadStart(ConnectAndListen));
                clientThread.IsBackground = true;
                clientThread.Start();
            }
            catch (Exception e)
            {
                Debug.LogError("On client connect " + e);
            }

            INSTANCE = this;
            DontDestroyOnLoad(this);
        }
        else
        {
            // Destroy(this) removes only this component, not its GameObject.
            if (this != INSTANCE) Destroy(this);
        }
    }

    private void ConnectAndListen()
    {
        try
        {
            socket = new TcpClient(serverAddress, serverPort);
            NetworkStream stream = socket.GetStream();

            // Each pass sends at most one command and then at most one event, so the two queues
            // interleave and neither waits behind the other.
            while (true)
            {
                if (commandQueue.TryDequeue(out Command command))
                {
                    byte[] data = CommandToBytes(command);
                    // The prefix is data.Length as 4 bytes in host byte order from BitConverter;
                    // e.g. {"command":"photo"} is 19 bytes, so the prefix encodes 19.
                    stream.Write(BitConverter.GetBytes(data.Length));
                    stream.Write(data);
                    stream.Flush();
                }
                
                if (eventQueue.TryDequeue(out CommandSender.Event eventData))
                {
                    byte[] eventBytes = System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(eventData));
                    stream.Write(BitConverter.GetBytes(eventBytes.Length));
                    stream.Write(eventBytes);
                    stream.Flush();
                }
            }
        }
        catch (SocketException e)
        {
            // Only socket errors are caught here; the thread then ends and the connection is not
            // retried.
            Debug.LogError("Socket exception " + e);
        }
    }

    void OnApplicationQuit()
    {
        clientThread.Abort();
        socket?.Close();
    }
}
