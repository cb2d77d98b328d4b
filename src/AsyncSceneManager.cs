/*
 * Runs additive scene loads and unloads one at a time from a FIFO queue that AsyncLoad fills.
 * Update starts the head item through a coroutine that stores its AsyncOperation in a shared
 * field, and it polls that field on later frames until the item is done. Then it removes the item
 * and waits delayTime before starting the next one. Instance is set in Awake, so the last instance
 * to wake is the one other code reaches.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class AsyncSceneManager : MonoBehaviour
{
    public static AsyncSceneManager Instance = null;
    public static System.Action<string> OnSceneLoadFinished;

    public enum ActionType
    {
        LOAD = 0,
        UNLOAD,
    }

    public class QueueItem
    {
        public string sceneName;
        public ActionType type;
        public bool inProgress;
    }

    float delayTimer = 0.0f;
    /// <summary>
    /// At 60 frames per second a frame lasts about 0.0167 s, so this 0.01 s gap usually delays the
    /// next item by one frame.
    /// </summary>
    float delayTime = 0.01f;
    string currentScene = string.Empty;

    /// <summary>
    /// Shared by both coroutines and by Update; it is overwritten each time an item starts, which
    /// is safe only because one item runs at a time.
    /// </summary>
    AsyncOperation asyncOperation;

    List<QueueItem> asyncItems = new List<QueueItem>();

    public void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// The count includes the item currently in progress.
    /// </summary>
    public int ItemCount()
    {
        return asyncItems.Count;
    }

    void Update()
    {
        delayTimer -= Time.deltaTime;
        if (asyncItems.Count > 0 && delayTimer <= 0.0f)
        {
            if (!asyncItems[0].inProgress)
            {
                // Marked before the coroutine starts so later frames take the completion branch
                // instead of starting the item again.
                asyncItems[0].inProgress = true;

                currentScene = asyncItems[0].sceneName;
                if (asyncItems[0].type == ActionType.LOAD)
                {
                    Debug.Log("load scene:" + asyncItems[0].sceneName);
                    // Coroutines are started by method name, so LoadScene and UnloadScene must
                    // keep these exact names.
                    StartCoroutine("LoadScene");
                }
                else if (asyncItems[0].type == ActionType.UNLOAD)
                {
                    Debug.Log("unload scene:" + asyncItems[0].sceneName);
                    StartCoroutine("UnloadScene");
                }
            }
            else
            {
                // An operation counts as finished when progress reaches 1.0. OnSceneLoadFinished
                // fires only for loads, before the item leaves the queue. A scene the engine can't
                // load or unload (not loaded, wrong name) gives no operation: its item just leaves.
                if (asyncOperation == null || asyncOperation.progress >= 1.0f)
                {
                    if (asyncOperation != null && asyncItems[0].type == ActionType.LOAD && OnSceneLoadFinished != null)
                    {
                        OnSceneLoadFinished(asyncItems[0].sceneName);
                    }
                    if (asyncOperation != null)
                        asyncOperation.allowSceneActivation = true;
                    asyncItems.RemoveAt(0);
                    delayTimer = delayTime;
                }
            }
        }
    }

    public void AsyncLoad(string sceneName, ActionType type)
    {
        QueueItem item = new QueueItem();
        item.type = type;
        item.sceneName = sceneName;
        item.inProgress = false;
        // Items go to the tail and are not merged, so queuing the same scene twice runs it twice.
        asyncItems.Add(item);
    }

    IEnumerator LoadScene()
    {
        // Additive mode adds the scene alongside those already open instead of replacing them.
        asyncOperation = SceneManager.LoadSceneAsync(currentScene, LoadSceneMode.Additive);
        asyncOperation.allowSceneActivation = true;
        yield return asyncOperation;
    }

    IEnumerator UnloadScene()
    {
        asyncOperation = SceneManager.UnloadSceneAsync(currentScene);
        asyncOperation.allowSceneActivation = true;
        yield return asyncOperation;
    }
}
