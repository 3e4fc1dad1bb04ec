/*
 * Each time it is enabled, waits three seconds and then deactivates its own GameObject.
 */
using System.Collections;
using UnityEngine;

public class LoadErrorMessage : MonoBehaviour
{
    private void OnEnable()
    {
        StartCoroutine(DisablePanel());
    }

    private IEnumerator DisablePanel()
    {
        yield return new WaitForSeconds(3f);
        gameObject.SetActive(false);
    }
}
