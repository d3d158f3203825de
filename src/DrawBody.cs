/*
 * Places four marker objects over a RectTransform each frame, using the latest landmark list. Each
 * landmark's x and y are treated as fractions of the rect, shifted by -0.5 so that 0.5 lands at
 * the local origin, then scaled by the rect's width and height. The markers are shown only while
 * the list is non-empty.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;

public class DrawBody : MonoBehaviour
{
    [SerializeField] private GameObject rightShoulder;
    [SerializeField] private GameObject leftShoulder;
    [SerializeField] private GameObject rightHip;
    [SerializeField] private GameObject leftHip;
    [SerializeField] private LandmarksReceiver landmarksReceiver;

    private RectTransform rectTransform;

    // Start is called before the first frame update
    void Start()
    {
        rectTransform = GetComponent<RectTransform>();

        if (landmarksReceiver == null)
        {
            throw new System.Exception("LandmarksReceiver is null");
        }

        // Markers stay hidden until the first frame that has landmarks.
        SetActive(false);
    }

    void SetActive(bool active)
    {
        rightShoulder.SetActive(active);
        leftShoulder.SetActive(active);
        rightHip.SetActive(active);
        leftHip.SetActive(active);
    }

    // Update is called once per frame
    void Update()
    {
        // LandmarksReceiver's background thread replaces this list as each message arrives;
        // ToArray takes a copy so the indexing below reads one consistent set.
        LandmarksReceiver.Landmark[] markers = landmarksReceiver.landmarkList.landmarks.ToArray();
        
        // A non-empty list must hold at least 25 entries, because indices up to 24 are read.
        if (markers.Length != 0)
        {
            float w = rectTransform.rect.width;
            float h = rectTransform.rect.height;
            
            Vector3 correction = new Vector3(-0.5f, -0.5f, 0.0f);
            Vector3 scale = new Vector3(w, h, 1.0f);

            // Landmark 12 drives the right shoulder, 11 the left shoulder, 24 the right hip and 23
            // the left hip; e.g. with a 1080-wide rect, x = 0.75 gives (0.75-0.5)*1080 = 270.
            Vector3 rs = new Vector3(markers[12].x, markers[12].y, 0) + correction;
            Vector3 ls = new Vector3(markers[11].x, markers[11].y, 0) + correction;
            Vector3 rh = new Vector3(markers[24].x, markers[24].y, 0) + correction;
            Vector3 lh = new Vector3(markers[23].x, markers[23].y, 0) + correction;

            rs.Scale(scale);
            rightShoulder.transform.localPosition = rs;
            ls.Scale(scale);
            leftShoulder.transform.localPosition = ls;
            rh.Scale(scale);
            rightHip.transform.localPosition = rh;
            lh.Scale(scale);
            leftHip.transform.localPosition = lh;

            SetActive(true);
        } else SetActive(false);
    }
}
