/*
 * Steps through a list of rule objects, showing one at a time, and hides itself when Next wraps
 * from the last rule back to the first.
 */
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;

public class RulesSelect : MonoBehaviour
{

    [SerializeField] List<GameObject> rules;
    private int activeIndex = 0;
    
    private void Move(int to)
    {
        int oldActive = activeIndex;
        // The modulo wraps forward past the end; going back from index 0 gives -1 % n = -1, which
        // Max clamps to 0, so Previous stays on the first rule.
        int newActive = Mathf.Max(0, (activeIndex + to) % rules.Count);
        rules[oldActive].SetActive(false);
        rules[newActive].SetActive(true);
        activeIndex = newActive;

        if (oldActive == rules.Count - 1 && newActive == 0)
        {
            gameObject.SetActive(false);
        }
    }

    public void Next() { Move(1); }
    public void Previous() { Move(-1); }
}
