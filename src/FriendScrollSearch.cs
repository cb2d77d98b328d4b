/*
 * Runs a friend search against the backend and fills the scroll list with the results.
 * SearchFriend clears the list and shows a spinning loading icon. The callback parses each user
 * into a BasePlayer and refills the list. An empty or failed result shows a tip for two seconds
 * and then cancels the search state.
 */
using System.Collections;
using System.Collections.Generic;
using ALRALOR;
using U2.UI;
using UnityEngine;
using UnityEngine.UI;
using CyvaVik;
using SimpleJson;
using U2Social;

public class FriendScrollSearch : FriendScrollBase
{
	public GameObject searching = null;
	public Image searchImage = null;
	public GameObject searchTips = null;
	public Transform loadingIcon = null;

	protected override void OnDisable()
	{
		base.OnDisable();

		// Collects the id of every listed player so that one UnConcernPlayers call covers them
		// all. The call is skipped when the list is empty or the social client is not connected.
		int[] playerIds = new int[_friends.Count];
		for (int i = 0; i < _friends.Count; i++) {
			playerIds[i] = _friends[i].playerId;
		}
		if (SingletonMono<SocialClient>.Instance.IsConnect && playerIds.Length > 0) {
			Singleton<SocialFriend>.Instance.UnConcernPlayers(playerIds);
		}
	}

	public override void InitFriendScroll(bool forceToTop = true)
	{
		base.InitFriendScroll(forceToTop);
		loadingIcon.parent.gameObject.SetActive(false);
	}

	public override void SearchFriend(string searchText)
	{
		base.SearchFriend(searchText);
		ClearScrollData();
		SetFirstItem(0);
		loadingIcon.parent.gameObject.SetActive(true);
		Backend.Instance.Social_FindFriend(0, 100, searchText, OnSearchFriendsCallBack);
	}

	private void Update()
	{
		// The icon spins 480 degrees per second while a search is pending.
		if (_inSearchState) {
			loadingIcon.Rotate(new Vector3(0, 0, -Time.deltaTime * 480));
		}
	}

	private void OnSearchFriendsCallBack(Backend.JsonResponse jsonResponse)
	{
		// Drops a late response once the friend menu has closed, so the hidden list is left
		// untouched.
		if (MenuStateController.Instance.CurrentMenuState != MenuState.FRIEND) {
			return;		
		}

		if (jsonResponse.success)
		{
			loadingIcon.parent.gameObject.SetActive(false);
			JsonArray users = jsonResponse.json.GetArray("data");
			List<BasePlayer> friends = new List<BasePlayer>();
			foreach (JsonObject userJson in users)
			{
				var player = new BasePlayer();
				player.Parse(userJson, SearchType.Global);
				friends.Add(player);
			}

			if (friends != null && friends.Count > 0)
			{
				ClearScrollData();
				for (int i = 0; i < friends.Count; i++)
				{
					SetScrollData(friends[i]);
				}
				SetFirstItem(0);
			}
			else
			{
				StartCoroutine(OnShowSearchTips());
			}
		}
		else
		{
			loadingIcon.parent.gameObject.SetActive(false);
			StartCoroutine(OnShowSearchTips());
		}
		
	}

	private IEnumerator OnShowSearchTips()
	{
		searchTips.SetActive(true);
		yield return new WaitForSeconds(2);
		searchTips.SetActive(false);
		CancleSearchFriend();
	}
}
