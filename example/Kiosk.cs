// The host's part: builds the kiosk's objects as its scene would, then runs the frame loop.
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Builds the kiosk's object tree by hand: Build makes every object and component the scripts look
/// for and fills their private fields, and Main then hands control to the frame loop.
/// </summary>
public static class Kiosk
{
    static void Main()
    {
        // Build has to come first, because the first frame is the one that sends Awake and
        // OnEnable to whatever is active at that moment.
        Build();
        Engine.Run();
    }

    /// <summary>
    /// This is public so the tests build the same tree. Objects made inactive here, such as
    /// Activation, Result, Thanks, Transition, Countdown, Rule2 and Rule3, get no Awake until
    /// something activates them.
    /// </summary>
    public static void Build()
    {
        var canvas = Make("Canvas", null);
        // Body copies this 1080 by 1920 size below, and the body markers are placed within it.
        canvas.transform.sizeDelta = new Vector2(1080, 1920);
        var manager = canvas.AddComponent<UIScreenManager>();
        canvas.AddComponent<Controls>();
        var backend = Make("Backend", null);
        var videoReceiver = backend.AddComponent<VideoReceiver>();
        var landmarksReceiver = backend.AddComponent<LandmarksReceiver>();
        // The receiver starts with an empty landmark list rather than none.
        landmarksReceiver.landmarkList = new LandmarksReceiver.LandmarkList { landmarks = new List<LandmarksReceiver.Landmark>() };
        var stateReceiver = backend.AddComponent<StateReceiver>();
        var commandSender = backend.AddComponent<CommandSender>();
        // Both Timeout components below share this one event, so either timeout ends in
        // manager.ResetToCta.
        var toCta = new UnityEvent();
        toCta.AddListener(manager.ResetToCta);

        var video = Make("Video", canvas);
        video.AddComponent<RawImage>();
        Set(video.AddComponent<VideoFrame>(), "videoReceiver", videoReceiver);

        var body = Make("Body", canvas);
        body.transform.sizeDelta = canvas.transform.sizeDelta;
        Set(body.AddComponent<DrawBody>(), "landmarksReceiver", landmarksReceiver, "rightShoulder", Make("RightShoulder", body),
            "leftShoulder", Make("LeftShoulder", body), "rightHip", Make("RightHip", body), "leftHip", Make("LeftHip", body));

        var activation = Make("Activation", canvas, false);
        var activationControler = activation.AddComponent<ActivationControler>();
        var cta = Make("Cta", activation);
        // A click on Cta goes straight to ActivationControler.Activate, with no hands-up fill
        // needed.
        cta.AddComponent<Button>().onClick.AddListener(activationControler.Activate);
        var ctaHandFilled = Make("HandFilled", cta);
        ctaHandFilled.AddComponent<SpriteRenderer>();
        var shade = Make("Shade", activation);
        var rules = Make("Rules", activation);
        var rulesSelect = rules.AddComponent<RulesSelect>();
        // Only Rule1 starts active, so paging begins on the first rule.
        Set(rulesSelect, "rules", new List<GameObject> { Make("Rule1", rules), Make("Rule2", rules, false), Make("Rule3", rules, false) });
        PageButton("Next", rules, rulesSelect.Next);
        PageButton("Previous", rules, rulesSelect.Previous);
        var countdown = Make("Countdown", activation, false);
        var counter = countdown.AddComponent<Counter>();
        var countdownAnimator = countdown.AddComponent<Animator>();
        // The tests expect the activation command as soon as Countdown is shown.
        Set(countdown.AddComponent<SendCommand>(), "command", CommandSender.Command.Activation, "sender", commandSender);
        var circle = Make("Circle", countdown);
        var number = Make("Number", countdown);
        // The tests expect the number text to read 3, then 2, then 1.
        counter.countDownTime = 3;
        counter.countDownTimerText = number.AddComponent<TMP_Text>();
        Set(counter, "countdownCircle", circle, "countdownNumber", number, "manager", manager, "animator", countdownAnimator);
        // With activationTime at 2 seconds, the tests expect the Cta fill to reach 1 within 2.2
        // seconds of hands up. The two hooks get events of their own, so nothing here leaves them
        // null.
        Set(activationControler, "activationTime", 2f, "stateReceiver", stateReceiver, "ctaActivationParent", cta, "ctaHandFilled", ctaHandFilled,
            "counterParent", countdown, "shadeOverlay", shade, "startAnimationsHook", new UnityEvent(), "resetAnimationsHook", new UnityEvent());

        var result = Make("Result", canvas, false);
        Set(result.AddComponent<SendCommand>(), "command", CommandSender.Command.Photo, "sender", commandSender);
        var resultController = result.AddComponent<ResultController>();
        // The tests expect a timeout event carrying the screen name "result" after about ten
        // seconds on Result, followed by the reset to Activation.
        Set(result.AddComponent<Timeout>(), "timeout", 10f, "screen", "result", "sendToCalbetro", true, "commandSender", commandSender, "targetFunction", toCta);
        var confirm = Make("Confirm", result);
        confirm.AddComponent<Button>().onClick.AddListener(resultController.Activate);
        var confirmHandFilled = Make("HandFilled", confirm);
        confirmHandFilled.AddComponent<SpriteRenderer>();
        // With confirmationTime at 1 second, hands up on Result moves on to Thanks in under 1.7
        // seconds.
        Set(resultController, "stateReceiver", stateReceiver, "manager", manager, "ctaHandFilled", confirmHandFilled, "confirmationTime", 1f);

        var thanks = Make("Thanks", canvas, false);
        Set(thanks.AddComponent<SendCommand>(), "command", CommandSender.Command.Confirmation, "sender", commandSender);
        // sendToCalbetro keeps its default here, and the tests expect no event message when this
        // five-second timeout fires.
        Set(thanks.AddComponent<Timeout>(), "timeout", 5f, "targetFunction", toCta);

        var transition = Make("Transition", canvas, false);
        transition.AddComponent<Image>();
        var transitionAnimator = transition.AddComponent<Animator>();
        var transitionController = transition.AddComponent<TransitionController>();
        Set(transitionController, "parent", transition);

        // The screens run in this order, Activation, Result and Thanks, and the tests step through
        // them with space.
        manager.screens = new List<GameObject> { activation, result, thanks };
        manager.transitionCurve = AnimationCurve.Linear(0, 0, 1, 1);
        manager.transitionDuration = 0.5f;
        Set(manager, "transition", transition);
        // Each frame the animator passes the elapsed time t, so progress = max(−1, 1 − t/0.5).
        // Worked values: t=0 gives 1, t=0.25 gives 0.5, t=0.5 gives 0, and from t=1 on it stays at
        // −1. transitionDuration is read on every call, so a later change to it reshapes this
        // ramp.
        transitionAnimator.clip = t => transitionController.progress = Mathf.Max(-1f, 1f - t / manager.transitionDuration);
    }

    /// <summary>
    /// The object is parented before SetActive, so the activity check already sees its parent. A
    /// null parent makes a root.
    /// </summary>
    static GameObject Make(string name, GameObject parent, bool active = true)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent?.transform);
        gameObject.SetActive(active);
        return gameObject;
    }

    /// <summary>
    /// Each page button gets an Animator for ButtonAnimation to drive.
    /// </summary>
    static void PageButton(string name, GameObject parent, UnityAction onClick)
    {
        var button = Make(name, parent);
        button.AddComponent<Button>().onClick.AddListener(onClick);
        button.AddComponent<Animator>();
        button.AddComponent<ButtonAnimation>();
    }

    /// <summary>Sets serialized fields by name, as the engine's loader does.</summary>
    static void Set(Component component, params object[] fieldsAndValues)
    {
        // Arguments come as name and value pairs. Only non-public instance fields are looked up: a
        // name that isn't found makes GetField return null, so SetValue throws, and an odd count
        // runs past the end of the array.
        for (int i = 0; i < fieldsAndValues.Length; i += 2)
            component.GetType().GetField((string)fieldsAndValues[i], BindingFlags.Instance | BindingFlags.NonPublic).SetValue(component, fieldsAndValues[i + 1]);
    }
}
