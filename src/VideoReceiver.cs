/*
 * Receives raw video frames over TCP on a background thread and publishes the newest frame's bytes
 * and dimensions for VideoFrame to read. Each frame starts with six 4-byte header words in host
 * byte order (frame number, byte length, stride, width, top and left), followed by length bytes of
 * pixels. The height is derived as length / stride. Only the first instance connects and survives
 * scene loads; later instances destroy themselves. Each completed frame replaces data as a whole,
 * so readers get the latest frame and earlier unread frames are dropped.
 */
using UnityEngine;
using System;
using System.Net.Sockets;
using System.Threading;

public class VideoReceiver : MonoBehaviour
{
    private static VideoReceiver INSTANCE = null;
    static int BYTE_BUFFER_SIZE = 1024;
    public string serverAddress = "localhost";
    public int serverPort = 8001;
    private TcpClient socket;
    private Thread clientThread;
    private uint frameNumber;
    /// <summary>
    /// Width and Height return these defaults until the first header arrives; data stays null until
    /// then, which VideoFrame checks.
    /// </summary>
    private uint width = 1920;
    private uint height = 1080;
    private uint length;
    private uint stride;
    private uint top;
    private uint left;
    private byte[] data;

    public byte[] Data() { return data; }
    public uint Width() { return width; }
    public uint Height() { return height; }

    // Start is called before the first frame update
    void Start()
    {
        Instantiate();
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
                ReadWord(stream, b);
                // The header order is fixed; reading a word out of sequence shifts every later
                // field.
                frameNumber = (uint)BitConverter.ToInt32(b);
                ReadWord(stream, b);
                length = (uint)BitConverter.ToInt32(b);
                ReadWord(stream, b);
                stride = (uint)BitConverter.ToInt32(b);
                ReadWord(stream, b);
                width = (uint)BitConverter.ToInt32(b);
                ReadWord(stream, b);
                top = (uint)BitConverter.ToInt32(b);
                ReadWord(stream, b);
                left = (uint)BitConverter.ToInt32(b);
                // E.g. length 8,294,400 with stride 4320 gives a height of 1920.
                height = length / stride;

                // read frame data
                byte[] renderData = new byte[length];
                // Reads are capped at what remains of the frame, so the next header stays in the
                // stream; e.g. 3000 bytes arrive in reads of up to 1024, 1024 and 952.
                while (byteCount < length && (numBytes = stream.Read(bytes, 0, Math.Min((int)length - byteCount, BYTE_BUFFER_SIZE))) != 0)
                {
                    Array.ConstrainedCopy(bytes, 0, renderData, byteCount, numBytes);
                    byteCount += numBytes;
                }

                // Published only after the read loop ends, so Data never exposes an array that is
                // still being written.
                data = renderData;
            }
        }
        catch (SocketException e)
        {
            // Only socket errors are caught; the thread stops and the last complete frame stays in
            // data.
            Debug.LogError("Socker exception " + e);
        }
    }

    // Reads all four bytes of a header word, which may arrive in pieces.
    private static void ReadWord(NetworkStream stream, byte[] b)
    {
        // A zero-byte read means the peer closed; the SocketException then ends ConnectAndListen
        // through its handler.
        for (int n = 0, r; n < 4; n += r)
            if ((r = stream.Read(b, n, 4 - n)) == 0) throw new SocketException();
    }

    void OnApplicationQuit()
    {
        clientThread.Abort();
        socket?.Close();
    }
}
