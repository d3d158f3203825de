// Stand-in for the camera/pose backend, which is not in this repo: a TCP server on this machine's loopback.
// Port 8001 streams a test-pattern video frame and port 9000 a standing figure's 33 pose landmarks, about ten
// times a second; port 10000 prints every message the kiosk sends there and, when the operator types `up` or
// `down`, sends {"hands_up":true} or {"hands_up":false} to every client on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using static System.FormattableString;

static class Backend
{
    const int Width = 64, Height = 48;

    // x, y from 0 to 1 of the 33 pose landmarks (11/12 shoulders, 23/24 hips) of a figure facing the camera.
    static readonly float[] Figure =
    {
        .50f, .14f, .51f, .12f, .52f, .12f, .53f, .12f, .49f, .12f, .48f, .12f, .47f, .12f, .54f, .13f, .46f, .13f,
        .51f, .16f, .49f, .16f, .58f, .25f, .42f, .25f, .61f, .38f, .39f, .38f, .62f, .50f, .38f, .50f, .62f, .53f,
        .38f, .53f, .63f, .53f, .37f, .53f, .61f, .52f, .39f, .52f, .55f, .52f, .45f, .52f, .55f, .70f, .45f, .70f,
        .55f, .88f, .45f, .88f, .55f, .90f, .45f, .90f, .57f, .92f, .43f, .92f,
    };

    static readonly List<Stream> controlClients = new List<Stream>();

    static void Main()
    {
        Listen("video", 8001, Video);
        Listen("landmarks", 9000, Landmarks);
        Listen("state and commands", 10000, Control);
        Console.WriteLine("backend stand-in listening on 127.0.0.1; type up or down");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim() != "up" && line.Trim() != "down") continue;
            lock (controlClients)
                foreach (var client in controlClients.ToArray())
                    try { Send(client, "{\"hands_up\":" + (line.Trim() == "up" ? "true" : "false") + "}"); }
                    catch (IOException) { controlClients.Remove(client); }
        }
    }

    /// <summary>Serves each client on its own thread; one that goes away is dropped.</summary>
    static void Listen(string what, int port, Action<Stream> serve)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Console.WriteLine($"{what} client connected on {port}");
                new Thread(() =>
                {
                    try { serve(client.GetStream()); }
                    catch (IOException) { Console.WriteLine($"{what} client left"); }
                    client.Close();
                }) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>Frame number, length, stride, width, top, left, then the RGBA32 pixels.</summary>
    static void Video(Stream stream)
    {
        var writer = new BinaryWriter(stream);
        for (int frame = 0; ; frame++)
        {
            var pixels = new byte[Width * Height * 4];
            for (int i = 0; i < Width * Height; i++)
            {
                pixels[4 * i] = (byte)(i % Width * 4);
                pixels[4 * i + 1] = (byte)(i / Width * 5);
                pixels[4 * i + 2] = (byte)frame;
                pixels[4 * i + 3] = 255;
            }
            foreach (int value in new[] { frame, pixels.Length, Width * 4, Width, 0, 0 }) writer.Write(value);
            writer.Write(pixels);
            Thread.Sleep(100);
        }
    }

    static void Landmarks(Stream stream)
    {
        string json = "{\"landmarks\":[" + string.Join(",", Enumerable.Range(0, 33).Select(i => Invariant($"{{\"x\":{Figure[2 * i]},\"y\":{Figure[2 * i + 1]},\"z\":0}}"))) + "]}";
        while (true)
        {
            Send(stream, json);
            Thread.Sleep(100);
        }
    }

    static void Control(Stream stream)
    {
        lock (controlClients) controlClients.Add(stream);
        var reader = new BinaryReader(stream);
        try
        {
            while (true) Console.WriteLine("kiosk: " + Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())));
        }
        finally { lock (controlClients) controlClients.Remove(stream); }
    }

    /// <summary>A 4-byte little-endian length, then the UTF-8 JSON.</summary>
    static void Send(Stream stream, string json)
    {
        var data = Encoding.UTF8.GetBytes(json);
        stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
        stream.Write(data, 0, data.Length);
    }
}
