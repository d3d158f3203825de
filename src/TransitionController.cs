/*
 * Copies the public progress value into the Image's _Progress shader property each frame and
 * deactivates parent once progress reaches -1 or below. Each enable resets progress to 1.
 */
using UnityEngine;
using UnityEngine.UI;

public class TransitionController : MonoBehaviour
{
    private Animator _animator;
    private Image _image;
    [SerializeField] private GameObject parent;
    private readonly int _progressId = Shader.PropertyToID("_Progress");
    public float progress = 1.0f;

    private void Awake()
    {
        _animator = gameObject.GetComponent<Animator>();
        _image = gameObject.GetComponent<Image>();
    }

    private void OnEnable()
    {
        progress = 1.0f;
        // materialForRendering is the material actually drawn, after any modifiers, so the value
        // is set where the shader reads it.
        _image.materialForRendering.SetFloat(_progressId, 1.0f);
    }

    private void Update()
    {
        _image.materialForRendering.SetFloat(_progressId, progress);

        if (progress <= -1.0f)
        {
            parent.SetActive(false);
        }
    }
}
