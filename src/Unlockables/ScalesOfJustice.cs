/*
 * Runs a two-pan scale that players can put held items onto, with the server deciding which item
 * sits in each pan. A trigger click sends a request to the server, which checks it, stores the
 * item in a network variable for that pan and broadcasts a confirmation; the placing client then
 * drops the item onto the surface. Each client resolves the network references into cached items,
 * pins attached items to their pan anchors every frame and tilts the beam by the weight
 * difference. Pan contents are saved two ways: a side tag in each item's Dawn extra data, and a
 * JSON record of item keys and anchor positions. Both are restored on the server only.
 */
using System.Collections.Generic;
using Dawn;
using Dawn.Internal;
using GameNetcodeStuff;
using HatLib.Tools;
using Newtonsoft.Json.Linq;
using TemporalStormWeather.Compat;
using TemporalStormWeather.Utils;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace TemporalStormWeather.Unlockables;

public class ScalesOfJustice : PlaceableObjectsSurface
{
	[Header("Placement")]
	[SerializeField] private Transform leftItemTransform;
	[SerializeField] private Transform rightItemTransform;
	[SerializeField] private InteractTrigger leftPlacementTrigger;
	[SerializeField] private InteractTrigger rightPlacementTrigger;

	[Header("Balance")]
	[SerializeField] private Transform balanceBeam;
	[SerializeField] private Transform pivotLeftSuspension;
	[SerializeField] private Transform pivotRightSuspension;

	[Header("Audio")]
	[SerializeField] private AudioSource weightAudioSource;
	[FormerlySerializedAs("weightLoweredClip")]
	[SerializeField] private AudioClip scaleLoweredClip;
	[FormerlySerializedAs("weightLessenedClip")]
	[SerializeField] private AudioClip scaleUnloweredClip;

	private const float MaximumBalanceAngle = 10f;
	private const float BalanceSpeed = 90f;
	private const float RestoreSearchRadius = 12f;

	/// <summary>
	/// Property name used to tag an item's Dawn extra data with the pan it was on.
	/// </summary>
	private static readonly string ItemExtraDataKey = Keys.ScalesOfJusticeSaveData.ToString();

	private readonly NetworkVariable<NetworkObjectReference> leftItemReference = new();
	private readonly NetworkVariable<NetworkObjectReference> rightItemReference = new();
	/// <summary>
	/// Filled by the Dawn load event and emptied by the next LateUpdate on the server.
	/// </summary>
	private readonly List<PendingSavedItem> pendingSavedItems = [];

	/// <summary>
	/// Occupancy is read from the network variable, not the cached item, so a pan counts as taken
	/// as soon as the server sets the reference, even before the item resolves locally.
	/// </summary>
	private bool LeftPanOccupied => !this.leftItemReference.Value.Equals(default(NetworkObjectReference));
	private bool RightPanOccupied => !this.rightItemReference.Value.Equals(default(NetworkObjectReference));
	private GrabbableObject leftItem;
	private GrabbableObject rightItem;
	private DawnSaveSync scalesSync;

	private Collider leftPlacementCollider;
	private Collider rightPlacementCollider;
	private Quaternion balanceRestRotation;
	private Quaternion leftSuspensionRestRotation;
	private Quaternion rightSuspensionRestRotation;
	/// <summary>
	/// Stays false until KeepItemOnScale first succeeds. Until then the item is still in the
	/// player's hand, and the server must not treat it as removed.
	/// </summary>
	private bool leftItemAttached;
	private bool rightItemAttached;

	private void Awake()
	{
		DawnItemSaveEvents.OnCollectExtraSaveData += this.CollectItemSaveData;
		DawnItemSaveEvents.OnLoadExtraSaveData += this.LoadItemSaveData;
		// Gives the base surface the left trigger as its trigger script.
		this.triggerScript = this.leftPlacementTrigger;
		// Binds the scale's own save record: WriteSaveData produces the string, RestoreItems
		// consumes it.
		this.scalesSync = DawnSaveSync.Bind(
			Keys.ScalesOfJusticeSaveData,
			this.WriteSaveData,
			this.RestoreItems,
			false
		);
	}

	private void Start()
	{
		// Rest rotations are captured once so each frame's tilt is applied relative to the
		// authored pose.
		this.balanceRestRotation = this.balanceBeam.localRotation;
		this.leftSuspensionRestRotation = this.pivotLeftSuspension.localRotation;
		this.rightSuspensionRestRotation = this.pivotRightSuspension.localRotation;
		this.leftPlacementCollider = this.leftPlacementTrigger.GetComponent<Collider>();
		this.rightPlacementCollider = this.rightPlacementTrigger.GetComponent<Collider>();
		this.leftPlacementTrigger.onInteract.AddListener(this.PlaceLeftItem);
		this.rightPlacementTrigger.onInteract.AddListener(this.PlaceRightItem);
	}

	public override void OnNetworkSpawn()
	{
		this.leftItemReference.OnValueChanged += this.OnLeftItemReferenceChanged;
		this.rightItemReference.OnValueChanged += this.OnRightItemReferenceChanged;
		// Calls the handlers by hand with the current values, so a client that joins with items
		// already on the pans resolves them too.
		this.OnLeftItemReferenceChanged(default, this.leftItemReference.Value);
		this.OnRightItemReferenceChanged(default, this.rightItemReference.Value);
	}

	public override void OnNetworkDespawn()
	{
		this.leftItemReference.OnValueChanged -= this.OnLeftItemReferenceChanged;
		this.rightItemReference.OnValueChanged -= this.OnRightItemReferenceChanged;
	}

	private void Update()
	{
		GameNetworkManager networkManager = GameNetworkManager.Instance;
		// Triggers are clickable only while the local player holds something and that pan is free.
		bool holdingItem = networkManager != null &&
						   networkManager.localPlayerController != null &&
						   networkManager.localPlayerController.isHoldingObject;
		this.leftPlacementTrigger.interactable = holdingItem && !this.LeftPanOccupied;
		this.rightPlacementTrigger.interactable = holdingItem && !this.RightPanOccupied;
	}

	private void LateUpdate()
	{
		// Pending Dawn restores run first, so restored items are pinned in this same frame.
		this.RestoreItemSaveData();

		// Only the server clears a pan, and only after the item was attached. A just-placed item
		// is still held, and without that flag it would be removed at once.
		if (this.IsServer && this.leftItem != null && this.leftItemAttached && this.IsNoLongerOnScale(this.leftItem))
		{
			this.RemoveLeftItem();
		}
		if (this.IsServer && this.rightItem != null && this.rightItemAttached && this.IsNoLongerOnScale(this.rightItem))
		{
			this.RemoveRightItem();
		}
		if (this.leftItem != null)
		{
			// The OR keeps the flag true on frames where pinning fails because someone has picked
			// the item up. That lets the removal check on the server fire.
			this.leftItemAttached = this.KeepItemOnScale(this.leftItem, this.leftItemTransform) || this.leftItemAttached;
		}
		if (this.rightItem != null)
		{
			this.rightItemAttached = this.KeepItemOnScale(this.rightItem, this.rightItemTransform) || this.rightItemAttached;
		}

		// The collider is disabled, not just made non-interactable, so an occupied pan takes no
		// clicks at all.
		this.leftPlacementCollider.enabled = !this.LeftPanOccupied;
		this.rightPlacementCollider.enabled = !this.RightPanOccupied;
		float leftWeight = ItemWeight(this.leftItem);
		float rightWeight = ItemWeight(this.rightItem);
		float heaviestWeight = Mathf.Max(leftWeight, rightWeight);
		// The ratio lies between -1 and 1. Left 0.2 and right 0.5 give (0.5-0.2)/0.5 = 0.6, which
		// is 6 degrees. Empty or weightless pans give 0, which avoids dividing by zero.
		float weightBalance = heaviestWeight <= 0f ? 0f : (rightWeight - leftWeight) / heaviestWeight;
		float balanceAngle = weightBalance * MaximumBalanceAngle;

		Quaternion beamBalanceRotation = this.balanceRestRotation * Quaternion.AngleAxis(balanceAngle, Vector3.forward);
		// The suspensions turn by the opposite angle to the beam.
		Quaternion leftBalanceRotation = this.leftSuspensionRestRotation * Quaternion.AngleAxis(-balanceAngle, Vector3.forward);
		Quaternion rightBalanceRotation = this.rightSuspensionRestRotation * Quaternion.AngleAxis(-balanceAngle, Vector3.forward);
		// Moves at most 90 degrees per second, so a full swing from -10 to 10 degrees takes about
		// 0.22 seconds.
		this.balanceBeam.localRotation = Quaternion.RotateTowards(
			this.balanceBeam.localRotation,
			beamBalanceRotation,
			BalanceSpeed * Time.deltaTime
		);
		this.pivotLeftSuspension.localRotation = Quaternion.RotateTowards(
			this.pivotLeftSuspension.localRotation,
			leftBalanceRotation,
			BalanceSpeed * Time.deltaTime
		);
		this.pivotRightSuspension.localRotation = Quaternion.RotateTowards(
			this.pivotRightSuspension.localRotation,
			rightBalanceRotation,
			BalanceSpeed * Time.deltaTime
		);
	}

	public override void OnDestroy()
	{
		DawnItemSaveEvents.OnCollectExtraSaveData -= this.CollectItemSaveData;
		DawnItemSaveEvents.OnLoadExtraSaveData -= this.LoadItemSaveData;
		this.pendingSavedItems.Clear();
		this.leftPlacementTrigger.onInteract.RemoveListener(this.PlaceLeftItem);
		this.rightPlacementTrigger.onInteract.RemoveListener(this.PlaceRightItem);
		// Hands any items still on the pans back to BasedItemSaving, since they were ignored while
		// on the scale.
		if (Plugin.hasBasedItemSaving)
		{
			if (this.leftItem != null) BasedItemSavingCompat.Allow(this.leftItem);
			if (this.rightItem != null) BasedItemSavingCompat.Allow(this.rightItem);
		}
		this.scalesSync?.Disable();
		base.OnDestroy();
	}

	private void PlaceLeftItem(PlayerControllerB player)
	{
		// A quick local check before asking the server. The server checks everything again.
		if (this.LeftPanOccupied || !player.isHoldingObject || player.isGrabbingObjectAnimation ||
		    player.currentlyHeldObjectServer == null)
		{
			return;
		}

		this.RequestItemPlacementRpc(
			(int)player.playerClientId,
			new NetworkObjectReference(player.currentlyHeldObjectServer.NetworkObject),
			true
		);
	}

	private void PlaceRightItem(PlayerControllerB player)
	{
		if (this.RightPanOccupied || !player.isHoldingObject || player.isGrabbingObjectAnimation ||
		    player.currentlyHeldObjectServer == null)
		{
			return;
		}

		this.RequestItemPlacementRpc(
			(int)player.playerClientId,
			new NetworkObjectReference(player.currentlyHeldObjectServer.NetworkObject),
			false
		);
	}

	[Rpc(SendTo.Server, RequireOwnership = false)]
	private void RequestItemPlacementRpc(int playerId, NetworkObjectReference itemReference, bool placeOnLeft)
	{
		// State may have changed since the client sent the request, for example if two players
		// clicked the same pan. The second request fails here because the pan is now occupied.
		if (!this.parentTo.IsSpawned || (placeOnLeft ? this.LeftPanOccupied : this.RightPanOccupied) ||
		    !itemReference.TryGet(out NetworkObject networkObject))
		{
			return;
		}

		PlayerControllerB player = null;
		PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
		// Finds the requesting player by client id. An unknown id leaves player null, and the
		// request is dropped.
		for (int i = 0; i < players.Length; i++)
		{
			if ((int)players[i].playerClientId != playerId) continue;
			player = players[i];
			break;
		}

		GrabbableObject grabbableObject = networkObject.GetComponent<GrabbableObject>();
		// The item must be exactly what the player is holding right now, and the player must not
		// be mid-grab.
		if (player == null || grabbableObject == null || !player.isHoldingObject ||
		    player.isGrabbingObjectAnimation || player.currentlyHeldObjectServer != grabbableObject)
		{
			return;
		}

		PlaceableShipObject placeableShipObject = this.parentTo.GetComponentInChildren<PlaceableShipObject>();
		if (placeableShipObject != null)
		{
			placeableShipObject.lastTimeScrapWasPlaced = Time.realtimeSinceStartup;
		}

		float placedItemWeight = ItemWeight(grabbableObject);
		float otherItemWeight = ItemWeight(placeOnLeft ? this.rightItem : this.leftItem);
		// The lowered sound plays only when the new item is heavier than the one in the other pan.
		// For example, 0.3 against an empty pan plays it, but 0.3 against 0.5 does not.
		bool playScaleLowered = placedItemWeight > 0f && placedItemWeight > otherItemWeight;
		if (placeOnLeft)
		{
			this.leftItem = grabbableObject;
			// The item is not attached yet because the client has not dropped it. LateUpdate sets
			// the flag once pinning succeeds.
			this.leftItemAttached = false;
			this.leftItemReference.Value = itemReference;
		}
		else
		{
			this.rightItem = grabbableObject;
			this.rightItemAttached = false;
			this.rightItemReference.Value = itemReference;
		}
		this.ConfirmItemPlacementRpc(playerId, itemReference, placeOnLeft, playScaleLowered);
	}

	[Rpc(SendTo.ClientsAndHost)]
	private void ConfirmItemPlacementRpc(
		int playerId,
		NetworkObjectReference itemReference,
		bool placeOnLeft,
		bool playScaleLowered
	)
	{
		// Waits until the reference resolves on this client before playing sounds and dropping the
		// item.
		NetworkRefs.WhenReady<GrabbableObject>(this, itemReference, item =>
		{
			item.PlayDropSFX();
			if (playScaleLowered) this.weightAudioSource.PlayOneShot(this.scaleLoweredClip);
			GameNetworkManager networkManager = GameNetworkManager.Instance;
			if (networkManager == null) return;
			PlayerControllerB localPlayer = networkManager.localPlayerController;
			// Only the client that asked drops the item, and only if it still holds that item and
			// is not mid-grab.
			if (localPlayer != null && (int)localPlayer.playerClientId == playerId &&
			    localPlayer.currentlyHeldObjectServer == item &&
			    !localPlayer.isGrabbingObjectAnimation)
			{
				Transform itemTransform = placeOnLeft ? this.leftItemTransform : this.rightItemTransform;
				// The position is converted into the surface's local space, because the drop is
				// given the surface as its parent.
				Vector3 discardTargetPosition = this.parentTo.transform.InverseTransformPoint(itemTransform.position);
				localPlayer.DiscardHeldObject(true, this.parentTo, discardTargetPosition, false);
			}
			string placementSide = placeOnLeft ? "left" : "right";
			Log.Debug($"Placed {item.itemProperties.itemName} on the {placementSide} scale");
		}, 8f, 0);
	}

	[Rpc(SendTo.ClientsAndHost)]
	private void PlayScaleUnloweredRpc()
	{
		this.weightAudioSource.PlayOneShot(this.scaleUnloweredClip);
	}

	/// <summary>
	/// Clears the cached item first, so a pan never shows a stale item while the new reference
	/// resolves.
	/// </summary>
	private void OnLeftItemReferenceChanged(NetworkObjectReference _, NetworkObjectReference currentItemReference)
	{
		if (this.leftItem != null && Plugin.hasBasedItemSaving) BasedItemSavingCompat.Allow(this.leftItem);
		this.leftItem = null;
		this.leftItemAttached = false;
		if (currentItemReference.Equals(default(NetworkObjectReference)))
		{
			return;
		}
		NetworkRefs.WhenReady<GrabbableObject>(this, currentItemReference, item =>
		{
			// If the reference changed again before this resolved, the late result is thrown away.
			if (!this.leftItemReference.Value.Equals(currentItemReference))
			{
				return;
			}
			this.leftItem = item;
			// Tells BasedItemSaving to ignore the item while it sits on the pan. Every path that
			// clears the pan calls Allow again.
			if (Plugin.hasBasedItemSaving) BasedItemSavingCompat.Ignore(item);
		}, 8f, 0);
	}

	private void OnRightItemReferenceChanged(NetworkObjectReference _, NetworkObjectReference currentItemReference)
	{
		if (this.rightItem != null && Plugin.hasBasedItemSaving) BasedItemSavingCompat.Allow(this.rightItem);
		this.rightItem = null;
		this.rightItemAttached = false;
		if (currentItemReference.Equals(default(NetworkObjectReference)))
		{
			return;
		}
		NetworkRefs.WhenReady<GrabbableObject>(this, currentItemReference, item =>
		{
			if (!this.rightItemReference.Value.Equals(currentItemReference))
			{
				return;
			}
			this.rightItem = item;
			if (Plugin.hasBasedItemSaving) BasedItemSavingCompat.Ignore(item);
		}, 8f, 0);
	}

	private void RemoveLeftItem()
	{
		// Worked out before clearing, so it compares the removed item with the other pan. Removing
		// 0.5 while 0.2 remains plays the sound; removing 0.2 does not.
		bool playScaleUnlowered = ItemWeight(this.leftItem) > ItemWeight(this.rightItem);
		if (this.leftItem != null && Plugin.hasBasedItemSaving) BasedItemSavingCompat.Allow(this.leftItem);
		this.leftItem = null;
		this.leftItemAttached = false;
		this.leftItemReference.Value = default;
		if (playScaleUnlowered) this.PlayScaleUnloweredRpc();
	}

	private void RemoveRightItem()
	{
		bool playScaleUnlowered = ItemWeight(this.rightItem) > ItemWeight(this.leftItem);
		if (this.rightItem != null && Plugin.hasBasedItemSaving) BasedItemSavingCompat.Allow(this.rightItem);
		this.rightItem = null;
		this.rightItemAttached = false;
		this.rightItemReference.Value = default;
		if (playScaleUnlowered) this.PlayScaleUnloweredRpc();
	}

	private bool IsNoLongerOnScale(GrabbableObject item)
	{
		// Being held by a player or an enemy, or being re-parented away from the surface, all
		// count as leaving the pan.
		return item.isHeld || item.playerHeldBy != null || item.isHeldByEnemy ||
		       item.transform.parent != this.parentTo.transform;
	}

	private bool KeepItemOnScale(GrabbableObject item, Transform itemTransform)
	{
		// Returns false while the item is held, so it is never pulled out of a hand.
		if (item == null || item.isHeld || item.playerHeldBy != null || item.isHeldByEnemy)
		{
			return false;
		}

		// Lifts the item above the anchor along the anchor's up axis by the item's vertical
		// offset.
		bool placed = GrabbablePlacement.Place(
			item,
			this.parentTo.transform,
			itemTransform.position + itemTransform.up * item.itemProperties.verticalOffset,
			itemTransform.rotation
		);
		if (placed)
		{
			// The item's resting rotation is applied on top of the anchor rotation, so it lies the
			// way it would on the floor.
			item.transform.rotation = itemTransform.rotation * Quaternion.Euler(item.itemProperties.restingRotation);
		}
		return placed;
	}

	private static float ItemWeight(GrabbableObject item)
	{
		// Only weight above 1 counts. A weight of 1.15 gives 0.15, anything up to 1 gives 0, and
		// null gives 0.
		return item == null || item.itemProperties == null ? 0f : Mathf.Max(0f, item.itemProperties.weight - 1f);
	}

	[System.Serializable]
	private class SavedItem
	{
		public string ItemKey = string.Empty;
		public Vector3 TranformPosition;
	}

	[System.Serializable]
	private class SaveData
	{
		public SavedItem Left = new();
		public SavedItem Right = new();
	}

	private struct PendingSavedItem
	{
		public GrabbableObject Item;
		public bool PlaceOnLeft;
	}

	/// <summary>
	/// Stores the anchor's position, not the item's, along with the item's Dawn key. If neither pan
	/// has a key, it returns an empty string.
	/// </summary>
	private string WriteSaveData()
	{
		SaveData saveData = new();
		if (this.leftItem != null)
		{
			NamespacedKey<DawnItemInfo> leftKey = FindItems.DawnKey(this.leftItem);
			if (leftKey != null)
			{
				saveData.Left.ItemKey = leftKey.ToString();
				saveData.Left.TranformPosition = this.leftItemTransform.position;
			}
		}
		if (this.rightItem != null)
		{
			NamespacedKey<DawnItemInfo> rightKey = FindItems.DawnKey(this.rightItem);
			if (rightKey != null)
			{
				saveData.Right.ItemKey = rightKey.ToString();
				saveData.Right.TranformPosition = this.rightItemTransform.position;
			}
		}
		return !string.IsNullOrWhiteSpace(saveData.Left.ItemKey) ||
		       !string.IsNullOrWhiteSpace(saveData.Right.ItemKey)
			? JsonUtility.ToJson(saveData)
			: string.Empty;
	}

	/// <summary>
	/// Tags the item with the side whose network reference points at it. Items on neither pan get
	/// no tag.
	/// </summary>
	private void CollectItemSaveData(GrabbableObject item, JObject extraData)
	{
		if (!this.leftItemReference.Value.Equals(default(NetworkObjectReference)) &&
		    this.leftItemReference.Value.NetworkObjectId == item.NetworkObjectId)
		{
			extraData[ItemExtraDataKey] = "left";
			return;
		}
		if (!this.rightItemReference.Value.Equals(default(NetworkObjectReference)) &&
		    this.rightItemReference.Value.NetworkObjectId == item.NetworkObjectId)
		{
			extraData[ItemExtraDataKey] = "right";
		}
	}

	private void LoadItemSaveData(GrabbableObject item, JObject extraData)
	{
		// A missing key or any value other than left or right is ignored.
		string side = extraData[ItemExtraDataKey]?.ToObject<string>();
		if (side is not ("left" or "right"))
		{
			return;
		}

		this.pendingSavedItems.Add(new PendingSavedItem
		{
			Item = item,
			PlaceOnLeft = side == "left"
		});
	}

	private void RestoreItemSaveData()
	{
		// Only the server restores, and every entry is handled in one pass.
		if (!this.IsServer || this.pendingSavedItems.Count == 0)
		{
			return;
		}

		int restoredItems = 0;
		for (int i = 0; i < this.pendingSavedItems.Count; i++)
		{
			PendingSavedItem savedPlacement = this.pendingSavedItems[i];
			GrabbableObject item = savedPlacement.Item;
			// Entries skipped here or because the pan is taken are not retried, since the list is
			// cleared afterward.
			if (item == null || item.isHeld || item.playerHeldBy != null || item.isHeldByEnemy)
			{
				continue;
			}

			if (savedPlacement.PlaceOnLeft)
			{
				if (this.LeftPanOccupied) continue;
				// Only the reference is set. The change handler resolves the item, and LateUpdate
				// pins it.
				this.leftItemReference.Value = new NetworkObjectReference(item.NetworkObject);
			}
			else
			{
				if (this.RightPanOccupied) continue;
				this.rightItemReference.Value = new NetworkObjectReference(item.NetworkObject);
			}
			restoredItems += 1;
		}
		this.pendingSavedItems.Clear();
		if (restoredItems > 0)
		{
			Log.Debug($"Restored {restoredItems} items to the Scales of Justice from Dawn item data");
		}
	}

	private void RestoreItems(string rawSaveData)
	{
		if (!this.IsServer)
		{
			return;
		}

		// Empty or unreadable data becomes an empty record, and its blank keys restore nothing.
		SaveData saveData = string.IsNullOrWhiteSpace(rawSaveData)
			? new SaveData()
			: JsonUtility.FromJson<SaveData>(rawSaveData) ?? new SaveData();
		// Held items and items BasedItemSaving ignores are left out, which excludes items already
		// on a pan.
		List<GrabbableObject> candidates = FindItems.Active(candidate =>
			!candidate.isHeld &&
			candidate.playerHeldBy == null &&
			!candidate.isHeldByEnemy &&
			(!Plugin.hasBasedItemSaving || !BasedItemSavingCompat.IsIgnored(candidate))
		);

		// A pan that is already filled, for example by the Dawn extra-data path, keeps its item.
		GrabbableObject leftItem = this.LeftPanOccupied ? null : this.RestoreItem(saveData.Left, candidates);
		if (leftItem != null)
		{
			this.leftItemReference.Value = new NetworkObjectReference(leftItem.NetworkObject);
			// Removed so the same item cannot be chosen for the right pan too.
			candidates.Remove(leftItem);
		}

		GrabbableObject rightItem = this.RightPanOccupied ? null : this.RestoreItem(saveData.Right, candidates);
		if (rightItem != null)
		{
			this.rightItemReference.Value = new NetworkObjectReference(rightItem.NetworkObject);
		}

		int restoredItems = (leftItem != null ? 1 : 0) + (rightItem != null ? 1 : 0);
		if (restoredItems > 0)
		{
			Log.Debug($"Restored {restoredItems} items to the Scales of Justice");
		}
	}

	private GrabbableObject RestoreItem(SavedItem savedItem, List<GrabbableObject> candidates)
	{
		// A blank or unparsable key restores nothing. Otherwise it takes the nearest matching item
		// within 12 units of the saved anchor position.
		if (!string.IsNullOrWhiteSpace(savedItem.ItemKey) && NamespacedKey.TryParse(savedItem.ItemKey, out NamespacedKey key))
		{
			return FindItems.ClosestTo(
				key.AsTyped<DawnItemInfo>(),
				savedItem.TranformPosition,
				RestoreSearchRadius,
				candidates
			);
		}
		return null;
	}
}
