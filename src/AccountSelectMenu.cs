/*
 * Lists the stored accounts as prefab items under accountRoot and keeps that list current. It
 * rebuilds from the cached AccountHelper.Accounts on enable, whenever AccountHelper reports a
 * change, and after each fetch, retrying the fetch every second until AccountsFetchSuccess is
 * true. A loading object stays visible while the list has no items.
 */
using UnityEngine;
using System.Collections.Generic;
using SimpleJson;
using UnityEngine.UI;

public class AccountSelectMenu : BaseMenuController
{
    public static bool MenuVisited { get; private set; }

    public Transform accountRoot;
    public GameObject accountItemPrefab;
    public GameObject loading;

    void OnEnable()
    {
        // Set on enable and never cleared here, so other code can tell the menu has been opened at
        // least once.
        MenuVisited = true;
        UpdateAccounts();
        ListAccounts();
        AccountHelper.OnAccountChanged += OnAccountChanged;
    }

    void OnDisable()
    {
        AccountHelper.OnAccountChanged -= OnAccountChanged;
    }

    /// <summary>
    /// Empty override: the back button does nothing while this menu is up.
    /// </summary>
    public override void OnBackButton()
    {
    }

    void ClearAccounts()
    {
        List<GameObject> itemList = new List<GameObject>();
        // Children are collected into a list first and destroyed in a second pass.
        for (int i = 0; i < accountRoot.childCount; ++i)
        {
            itemList.Add(accountRoot.GetChild(i).gameObject);
        }
        for (int i = 0; i < itemList.Count; i++)
        {
            GameObject.Destroy(itemList[i]);
        }
    }

    void UpdateAccounts()
    {
        // Fetch callbacks and timed retries can arrive after the menu is hidden; building items
        // then is skipped.
        if (!gameObject.activeInHierarchy)
        {
            return;
        }
        ClearAccounts();
        if (AccountHelper.Accounts != null)
        {
            for (int i = 0; i < AccountHelper.Accounts.Count; ++i)
            {
                JsonObject accJson = (JsonObject)AccountHelper.Accounts[i];
                AccountMenuItem item = Instantiate(accountItemPrefab).GetComponent<AccountMenuItem>();
                item.transform.SetParent(accountRoot, false);
                item.SetInfo(accJson);
            }
        }
    }

    public void ListAccounts()
    {
        AccountHelper.FetchAccounts((accounts) =>
        {
            UpdateAccounts();
            if (!AccountHelper.AccountsFetchSuccess)
            {
                // Invoke finds the method by name, so renaming ListAccounts breaks the retry.
                Invoke("ListAccounts", 1.0f);
            }
        });
    }

    void OnAccountChanged()
    {
        UpdateAccounts();
    }

    public override void Update()
    {
        base.Update();
        // Compared with the current state so SetActive runs only when visibility must change, not
        // every frame.
        bool loadingVisible = accountRoot.childCount == 0;
        if (loadingVisible != loading.activeInHierarchy)
        {
            loading.SetActive(loadingVisible);
        }
    }
}
