// The kiosk's jobs, through its objects as example/ builds them; a loopback peer plays the backend.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

/// <summary>Runs the tests in the order they are written.</summary>
public class WrittenOrder : ITestCaseOrderer
{
    /// <summary>
    /// Sorts by each test method's metadata token. TransitionOverlay relies on being run first.
    /// </summary>
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
        testCases.OrderBy(c => ((IReflectionMethodInfo)c.TestMethod.Method).MethodInfo.MetadataToken);
}

/// <summary>
/// The orderer is named by its type name and the assembly name "Tests".
/// </summary>
[TestCaseOrderer("WrittenOrder", "Tests")]
public class KioskTests
{
    /// <summary>
    /// One frame is 0.05 seconds, so Run(1) plays 20 frames.
    /// </summary>
    const float Dt = 0.05f;
    // Each receiver class keeps one live instance per process: one kiosk serves every test.
    static readonly TcpListener videoListener = Listen(), landmarksListener = Listen(), controlListener = Listen();
    /// <summary>
    /// These are the kiosk's video and landmark connections; what the tests write here is what the
    /// receivers read.
    /// </summary>
    static readonly BinaryWriter video, landmarks;
    /// <summary>
    /// StateReceiver and CommandSender both connect to controlListener. Which accepted stream
    /// belongs to which is not known, so every hands-up message goes to both and both are read for
    /// commands.
    /// </summary>
    static readonly List<BinaryWriter> control = new List<BinaryWriter>();
    static readonly BlockingCollection<string> commands = new BlockingCollection<string>();
    static readonly UIScreenManager manager;
    static readonly StateReceiver stateReceiver;

    /// <summary>
    /// The ports are set before the first frame, and that frame sends the first Awake, OnEnable and
    /// Start calls. The accepts then wait up to five seconds each for the kiosk to connect.
    /// </summary>
    static KioskTests()
    {
        Kiosk.Build();
        var backend = Find("Backend");
        backend.GetComponent<VideoReceiver>().serverPort = Port(videoListener);
        backend.GetComponent<LandmarksReceiver>().serverPort = Port(landmarksListener);
        backend.GetComponent<CommandSender>().serverPort = Port(controlListener);
        stateReceiver = backend.GetComponent<StateReceiver>();
        stateReceiver.serverPort = Port(controlListener);
        manager = Find("Canvas").GetComponent<UIScreenManager>();
        Engine.Frame(Dt);
        video = new BinaryWriter(Accept(videoListener));
        landmarks = new BinaryWriter(Accept(landmarksListener));
        for (int i = 0; i < 2; i++)
        {
            var reader = new BinaryReader(Accept(controlListener));
            control.Add(new BinaryWriter(reader.BaseStream));
            // Each message is read as a 4-byte length and then that many bytes, the same framing
            // Message writes.
            new Thread(() => { while (true) commands.Add(Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()))); }) { IsBackground = true }.Start();
        }
    }

    static TcpListener Listen()
    {
        // Port 0 lets the system pick a free port, which Port reads back.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    static Stream Accept(TcpListener listener)
    {
        var client = listener.AcceptTcpClientAsync();
        if (!client.Wait(5000)) throw new TimeoutException("the kiosk did not connect");
        return client.Result.GetStream();
    }

    static byte[] Message(string json)
    {
        var data = Encoding.UTF8.GetBytes(json);
        // With the length in front, "{}" becomes 02 00 00 00 followed by its two bytes on a
        // little-endian machine.
        return BitConverter.GetBytes(data.Length).Concat(data).ToArray();
    }

    static void Send(BinaryWriter writer, string json) => writer.Write(Message(json));

    /// <summary>Sends the bytes in two pieces, split at the given index, as TCP may deliver them.</summary>
    static void SendSplit(BinaryWriter writer, byte[] bytes, int at)
    {
        writer.Write(bytes, 0, at);
        // The pause makes it likely that the reader gets the first piece on its own.
        Thread.Sleep(100);
        writer.Write(bytes, at, bytes.Length - at);
    }

    static void HandsUp(bool up)
    {
        foreach (var writer in control) Send(writer, up ? "{\"hands_up\":true}" : "{\"hands_up\":false}");
        // The pause gives the kiosk time to take the message before the test runs frames.
        Thread.Sleep(300);
    }

    /// <summary>
    /// Returns null if no command arrives within five seconds.
    /// </summary>
    static string Command() => commands.TryTake(out string command, 5000) ? command : null;

    /// <summary>
    /// Finds the first match in creation order. The parent name tells the two HandFilled objects
    /// apart.
    /// </summary>
    static GameObject Find(string name, string parent = null) =>
        Engine.objects.First(o => o.name == name && (parent == null || o.transform.parent.gameObject.name == parent));

    static float Fill(string button) => Find("HandFilled", button).GetComponent<SpriteRenderer>().material.GetFloat("_ProgressBorder");

    static void Run(float seconds, string key = null)
    {
        Engine.Frame(Dt, key);
        // The first frame carries the key. The −Dt/2 margin absorbs float drift in t: Run(1) loops
        // while t < 0.975 with t running from 0.05 to 0.95, giving 19 frames after the first, 20
        // in all, and Run(Dt) plays exactly one.
        for (float t = Dt; t < seconds - Dt / 2; t += Dt) Engine.Frame(Dt);
    }

    /// <summary>Runs frames until done, for at most five seconds of real time.</summary>
    static void Until(Func<bool> done)
    {
        for (var clock = Stopwatch.StartNew(); !done(); Thread.Sleep(5))
        {
            Assert.True(clock.ElapsedMilliseconds < 5000, "timed out");
            Engine.Frame(Dt);
        }
    }

    /// <summary>Back on a settled Activation screen, with no message waiting.</summary>
    static void Home()
    {
        // The four seconds let any transition, countdown or timeout from the previous test finish.
        // Rules is shown again because RulesPaging hides it by paging past the last rule. The
        // queued state messages and commands are then drained so the next test starts empty.
        Run(4);
        manager.ResetToCta();
        Find("Rules").SetActive(true);
        Run(1.5f);
        Thread.Sleep(200);
        while (stateReceiver.ReceiveMessage() != null) { }
        while (commands.TryTake(out _)) { }
    }

    // First: the first time the overlay is shown counts.
    [Fact]
    public void TransitionOverlay()
    {
        Home();
        var transition = Find("Transition");
        var material = transition.GetComponent<Image>().materialForRendering;
        // One frame after space, the overlay is active at _Progress 1. After a further 0.5 seconds
        // it is near 0, and after 1.1 seconds it sits at −1 and has been hidden.
        Run(Dt, "space");
        Assert.True(transition.activeSelf);
        Assert.Equal(1, material.GetFloat("_Progress"));
        Run(0.5f);
        Assert.InRange(material.GetFloat("_Progress"), -0.5f, 0.5f);
        Run(0.6f);
        Assert.Equal(-1, material.GetFloat("_Progress"));
        Assert.False(transition.activeSelf);
    }

    [Fact]
    public void ScreenFlow()
    {
        Home();
        var result = Find("Result");
        // Result is moved off-screen to x=1080 so the slide in can be measured.
        result.transform.anchoredPosition = new Vector2(1080, 0);
        // After 0.25 seconds the manager still reports Activation. After another 0.5 seconds
        // Result is active partway through its slide, and after a further 0.5 seconds it rests at
        // x=0.
        Run(0.25f, "space");
        Assert.Same(Find("Activation"), manager.currentScreen);
        Run(0.5f);
        Assert.True(result.activeSelf);
        Assert.False(Find("Activation").activeSelf);
        Assert.InRange(result.transform.anchoredPosition.x, 1, 1079);
        Run(0.5f);
        Assert.Equal(0, result.transform.anchoredPosition.x);
        Run(1, "space");
        Assert.Same(Find("Thanks"), manager.currentScreen);
        Run(1, "space");
        Assert.Same(Find("Activation"), manager.currentScreen);
        Run(1, "space");
        // ResetToCta straight after space cancels the pending change, so Result never comes up.
        manager.ResetToCta();
        Run(1);
        Assert.Same(Find("Activation"), manager.currentScreen);
        Assert.False(result.activeSelf);
    }

    [Fact]
    public void ActivationByHandsUp()
    {
        Home();
        HandsUp(true);
        Run(1);
        // With activationTime at 2, the asserts put the fill near 0 after one second of hands up,
        // back at −1 two frames after hands down, and at 1 or more after 2.2 seconds.
        Assert.InRange(Fill("Cta"), -0.2f, 0.1f);
        HandsUp(false);
        Run(Dt * 2);
        Assert.Equal(-1, Fill("Cta"));
        // Hands up, its length arriving in two pieces.
        foreach (var writer in control) SendSplit(writer, Message("{\"hands_up\":true}"), 2);
        Thread.Sleep(300);
        Run(2.2f);
        Assert.True(Fill("Cta") >= 1);
        Assert.False(Find("Cta").activeSelf);
        Assert.False(Find("Shade").activeSelf);
        Assert.True(Find("Countdown").activeSelf);
    }

    [Fact]
    public void Countdown()
    {
        Home();
        // Activate starts the countdown directly, so no hands-up message is needed.
        Engine.Click("Cta");
        Until(() => Find("Countdown").activeSelf);
        var number = Find("Number").GetComponent<TMP_Text>();
        Assert.Equal("3", number.text);
        Run(0.5f);
        Assert.Equal("2", number.text);
        Run(1);
        Assert.Equal("1", number.text);
        Assert.Same(Find("Activation"), manager.currentScreen);
        // After 4 seconds in all from the moment Countdown shows, the manager has moved on to
        // Result.
        Run(2.5f);
        Assert.Same(Find("Result"), manager.currentScreen);
    }

    [Fact]
    public void CommandsSentWhenShown()
    {
        Home();
        Engine.Click("Cta");
        Until(() => Find("Countdown").activeSelf);
        Assert.Equal("{\"command\":\"activation\"}", Command());
        Until(() => Find("Result").activeSelf);
        Assert.Equal("{\"command\":\"photo\"}", Command());
        Engine.Click("Confirm");
        Until(() => Find("Thanks").activeSelf);
        Assert.Equal("{\"command\":\"confirmation\"}", Command());

        // This thread queues while the sender's thread takes: none may be lost or made up.
        var sender = Find("Backend").GetComponent<CommandSender>();
        // Each of the 20000 commands has to arrive exactly once, and nothing may follow within 300
        // milliseconds.
        for (int i = 0; i < 20000; i++) sender.SendCommand(CommandSender.Command.Photo);
        for (int i = 0; i < 20000; i++) Assert.Equal("{\"command\":\"photo\"}", Command());
        Assert.False(commands.TryTake(out _, 300));
    }

    [Fact]
    public void ConfirmationByHandsUp()
    {
        Home();
        Run(1, "space");
        HandsUp(true);
        Run(0.9f);
        // With confirmationTime at 1, the fill is at least 0.5 after 0.9 seconds and the screen is
        // still Result. By 1.7 seconds it has moved on to Thanks.
        Assert.InRange(Fill("Confirm"), 0.5f, 1);
        Assert.Same(Find("Result"), manager.currentScreen);
        Run(0.8f);
        Assert.Same(Find("Thanks"), manager.currentScreen);
    }

    [Fact]
    public void TimeoutGoesBackToActivation()
    {
        Home();
        int shown = 0;
        // The reset hook is read by reflection to count returns to Activation: one after the
        // Result timeout and one after the Thanks timeout.
        var reset = typeof(ActivationControler).GetField("resetAnimationsHook", BindingFlags.Instance | BindingFlags.NonPublic);
        ((UnityEvent)reset.GetValue(Find("Activation").GetComponent<ActivationControler>())).AddListener(() => shown++);
        Run(1, "space");
        Assert.Equal("{\"command\":\"photo\"}", Command());
        Run(8.5f);
        Assert.Same(Find("Result"), manager.currentScreen);
        Run(1.5f);
        // The meta field is itself a JSON string, {"screen":"result"}, so its quotes come escaped.
        // The event arrives after about ten seconds on Result.
        Assert.Equal("{\"command\":\"event\",\"name\":\"timeout\",\"meta\":\"{\\\"screen\\\":\\\"result\\\"}\"}", Command());
        Run(1);
        Assert.Same(Find("Activation"), manager.currentScreen);

        Run(1, "space");
        Run(1, "space");
        Assert.Same(Find("Thanks"), manager.currentScreen);
        Run(5.5f);
        Assert.Same(Find("Activation"), manager.currentScreen);
        Assert.Equal(2, shown);
        // The Thanks timeout adds no event of its own, so only the photo and confirmation commands
        // arrive.
        Assert.Equal(new[] { "{\"command\":\"photo\"}", "{\"command\":\"confirmation\"}" }, new[] { Command(), Command() });
        Assert.False(commands.TryTake(out _, 300));
    }

    [Fact]
    public void VideoFrameBecomesTexture()
    {
        var pixels = Enumerable.Range(0, 24).Select(i => (byte)i).ToArray();
        // The header holds frame 1, length 24, stride 12, width 3, top 0 and left 0. 24 bytes at
        // 12 per row gives the expected height of 2.
        foreach (int value in new[] { 1, pixels.Length, 12, 3, 0, 0 }) video.Write(value);
        video.Write(pixels);
        var image = Find("Video").GetComponent<RawImage>();
        Until(() => image.texture?.width == 3);
        Assert.Equal(2, image.texture.height);
        Assert.Equal(pixels, image.texture.GetRawTextureData());

        // A header field that arrives in two pieces.
        SendSplit(video, new[] { 2, pixels.Length, 8, 2, 0, 0 }.SelectMany(BitConverter.GetBytes).Concat(pixels).ToArray(), 6);
        Until(() => image.texture.width == 2);
        Assert.Equal(3, image.texture.height);
    }

    [Fact]
    public void BodyMarkersFollowLandmarks()
    {
        // No landmarks have been sent yet, so the markers are still hidden. This relies on no
        // earlier test sending any.
        Run(Dt);
        Assert.False(Find("RightShoulder").activeSelf);
        var points = Enumerable.Repeat("{\"x\":0.5,\"y\":0.5,\"z\":0}", 33).ToArray();
        points[11] = "{\"x\":0.6,\"y\":0.25,\"z\":0}";
        points[12] = "{\"x\":0.4,\"y\":0.25,\"z\":0}";
        points[23] = "{\"x\":0.55,\"y\":0.75,\"z\":0}";
        points[24] = "{\"x\":0.45,\"y\":0.75,\"z\":0}";
        Send(landmarks, "{\"landmarks\":[" + string.Join(",", points) + "]}");
        Until(() => Find("RightShoulder").activeSelf);
        // The expected values fit (x − 0.5) × 1080 and (y − 0.5) × 1920. For example, landmark 12
        // at x=0.4 gives −108 for RightShoulder, and the hips at y=0.75 give 480.
        foreach (var (marker, x, y) in new[] { ("RightShoulder", -108, -480), ("LeftShoulder", 108, -480), ("RightHip", -54, 480), ("LeftHip", 54, 480) })
        {
            Assert.Equal(x, Find(marker).transform.localPosition.x, 2);
            Assert.Equal(y, Find(marker).transform.localPosition.y, 2);
        }

        // A length that arrives in two pieces.
        points[12] = "{\"x\":0.25,\"y\":0.25,\"z\":0}";
        SendSplit(landmarks, Message("{\"landmarks\":[" + string.Join(",", points) + "]}"), 2);
        // Moving landmark 12 to x=0.25 gives (0.25 − 0.5) × 1080 = −270.
        Until(() => Find("RightShoulder").transform.localPosition.x == -270);
    }

    [Fact]
    public void RulesPaging()
    {
        Home();
        // Previous on the first rule stays on Rule1, however often it is clicked.
        for (int i = 0; i < 3; i++) Engine.Click("Previous");
        Assert.True(Find("Rule1").activeSelf);
        Engine.Click("Next");
        Assert.True(Find("Rule2").activeSelf);
        Assert.False(Find("Rule1").activeSelf);
        Engine.Click("Next");
        Engine.Click("Previous");
        Assert.True(Find("Rule2").activeSelf);
        Engine.Click("Next");
        Assert.True(Find("Rule3").activeSelf);
        Engine.Click("Next");
        // Next on the last rule hides Rules altogether, which is why Home shows it again.
        Assert.False(Find("Rules").activeSelf);
    }

    [Fact]
    public void ButtonPressPlaysOncePerDebounce()
    {
        Home();
        var animator = Find("Previous").GetComponent<Animator>();
        Engine.Click("Previous");
        Run(0.1f);
        Assert.Equal("Trigger", animator.state);
        Engine.Click("Previous");
        Run(0.1f);
        // A second click 0.1 seconds after the first doesn't restart the animation: after 0.2
        // seconds in all its time is still about 0.2.
        Assert.InRange(animator.time, 0.15f, 0.25f);
        Run(0.2f);
        Engine.Click("Previous");
        // A click 0.4 seconds after the first restarts the animation at once, before any frame
        // runs.
        Assert.Equal(0, animator.time);
    }

    [Fact]
    public void EscapeQuits()
    {
        Home();
        Run(Dt, "escape");
        Assert.True(Engine.quit);
        // The flag is cleared again so that later frames and runs are not stopped by it.
        Engine.quit = false;
    }
}
