/*
 * Receives length-prefixed UTF-8 messages over TCP on a background thread and passes them to the
 * main thread through a thread-safe queue. ReceiveMessage removes one message, or returns null
 * when none is waiting. Every message is kept, in arrival order. Only the first instance opens the
 * connection and persists across scenes; later instances destroy themselves. Each header is 4
 * bytes in host byte order and gives the body length.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using UnityEngine;
using System;
using System.Net.Sockets;
using System.Threading;
using System.Text;


public class StateReceiver : MonoBehaviour
{
    private ConcurrentQueue<string> messageQueue = new ConcurrentQueue<string>();
    private static StateReceiver INSTANCE = null;
    static int BYTE_BUFFER_SIZE = 1024;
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

    /// <summary>
    /// Does not block; the activation and result controllers call it once per frame.
    /// </summary>
    public string ReceiveMessage()
    {
        string result = null;
        messageQueue.TryDequeue(out result);
        return result;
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
            if (this != INSTANCE) Destroy(this);
        }
    }

    private void ConnectAndListen()
    {
        try
        {
            socket = new TcpClient(serverAddress, serverPort);
            NetworkStream stream = socket.GetStream();

            byte[] bytes = new byte[BYTE_BUFFER_SIZE];
            byte[] b = new byte[4]; // used to accumulate 32 bit words

            while (true)
            {
                int byteCount = 0;
                int numBytes;


                // read header
                for (int n = 0, r; n < 4; n += r)
                    if ((r = stream.Read(b, n, 4 - n)) == 0) throw new SocketException();
                // A zero-byte read while collecting the header ends the thread through the
                // SocketException handler; a header of 14 means 14 body bytes follow.
                uint numByteLength = (uint)BitConverter.ToInt32(b);
                byte[] data = new byte[numByteLength];

                // read data chunks
                while (byteCount < numByteLength && (numBytes = stream.Read(bytes, 0, Math.Min((int)numByteLength - byteCount, BYTE_BUFFER_SIZE))) != 0)
                {
                    // Reads are capped at the remaining length, so bytes belonging to the next
                    // message stay in the stream.
                    Array.ConstrainedCopy(bytes, 0, data, byteCount, numBytes);
                    byteCount += numBytes;
                }

                string message = System.Text.Encoding.UTF8.GetString(data);
                // Messages are queued without parsing; each consumer applies its own JSON shape.
                messageQueue.Enqueue(message);
            }
        }
        catch (SocketException e)
        {
            // After this the thread ends and no further messages arrive.
            Debug.LogError("Socket exception " + e);
        }
    }

    void OnApplicationQuit()
    {
        clientThread.Abort();
        socket?.Close();
    }
}
