/*
 * Shows the latest frame from VideoReceiver in a RawImage. Each frame with data, it builds a new
 * RGBA32 texture from the raw bytes and destroys the previous texture. The width and height fields
 * mirror the receiver's values.
 */
using System;
using UnityEngine;
using UnityEngine.UI;


public class VideoFrame : MonoBehaviour
{
    private Texture2D tex;
    public uint width;
    public uint height;
    public float frameWidth = 1080f;
    public float frameHeight = 1920f;
    private RectTransform rectTransform;
    private RawImage rawImage;
    [SerializeField] VideoReceiver videoReceiver;


    // Start is called before the first frame update
    void Start()
    {
        if (videoReceiver == null)
        {
            throw new System.Exception("Video Receiver game object not found");
        }

        rawImage = GetComponent<RawImage>();
        rectTransform = GetComponent<RectTransform>();

        Debug.Log("VideoReceiver " + videoReceiver);
    }

    void Update()
    {
        byte[] data = videoReceiver.Data();
        uint w = videoReceiver.Width();
        uint h = videoReceiver.Height();

        width = w;
        height = h;
        if (data != null)
        {
            // Destroying the previous texture before creating a new one keeps one texture per
            // frame from building up.
            Destroy(tex);
            tex = new Texture2D((int)w, (int)h, TextureFormat.RGBA32, false);
            // LoadRawTextureData expects w*h*4 bytes; e.g. 1080×1920 needs 8,294,400.
            tex.LoadRawTextureData(data);
            tex.Apply();
            rawImage.texture = tex;
        }
    }
}
