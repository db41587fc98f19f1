/*
 * Turns storm instability into a lasting per-item state that moves from None to Rustic and can end
 * at Temporal, and carries that state through scrap value, visuals, scan text, lights and grab
 * rules. Instability arrives through SetTemporalInstabilityLevel and is fed into FeedInstability
 * unless the item sits in the ship room. Buildup only ever rises: passing the rust threshold
 * switches to Rustic, and seed-driven rolls at set thresholds can promote the item to Temporal.
 * Every mode change goes through SetMode, which rescales scrap value from a stored base value and
 * calls ShowMode to refresh presentation. A static table shared by all instances counts grab
 * blocks per Item asset, and the Dawn save methods write and restore the whole state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HatLib.Tools;
using TemporalStormWeather.API;
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.TemporalStormManagers.Runtime;
using TemporalStormWeather.Utils;
using Unity.Netcode;
using UnityEngine;

namespace TemporalStormWeather.Items
{
    internal class ItemEffect : MonoBehaviour, ITemporalInstability
    {
        private GrabbableObject item;
        private ScanNodeProperties scanNodeProperties;
        /// <summary>
        /// Header text as it was before any prefix; ShowMode always rebuilds the header from it, so
        /// repeated mode changes never stack prefixes.
        /// </summary>
        private string originalHeaderText = string.Empty;
        private ForceScanColorOnItem scanColor;

        private ItemEffectVisuals visuals;

        private AudioSource itemAudioSource;
        private Coroutine materialBuildCoroutine;
        private Coroutine temporalVibrationCoroutine;

        internal ItemEffectState settings;
        internal TemporalStormItemMode itemMode;

        /// <summary>
        /// Shared by all instances and keyed by the Item asset, because canBeGrabbedBeforeGameStart
        /// is stored on that shared asset and several items can use the same one.
        /// </summary>
        private static readonly Dictionary<Item, GrabBlockState> grabBlocks = new Dictionary<Item, GrabBlockState>();
        /// <summary>
        /// Last clamped level received. It is stored even while the item is paused in the ship, so
        /// RefreshShipState can replay it when the item leaves.
        /// </summary>
        private float latestTemporalInstabilityLevel;
        /// <summary>
        /// Only grows, because FeedInstability takes the max of this and each new level; rust
        /// progress and the Temporal rolls are measured against it.
        /// </summary>
        private float itemInstabilityBuildupLevel;
        /// <summary>
        /// Kept in 0..1 and, like the buildup, never lowered by FeedInstability.
        /// </summary>
        private float itemVisualProgress;
        /// <summary>
        /// Scrap value without the mode multiplier. The value actually written is round(base ×
        /// multiplier), so recomputing from here never compounds the multiplier.
        /// </summary>
        private int originalScrapValue;
        /// <summary>
        /// Derived only from the round's map seed and the network object id, so rolls and visuals
        /// depend on those values and not on local randomness.
        /// </summary>
        private uint itemSeed;
        private bool itemPausedInShip;
        private bool includeNonConductive;
        /// <summary>
        /// Bit n is set once roll n has been evaluated, whatever it rolled, so a roll is never
        /// retried; a uint limits this to 32 rolls.
        /// </summary>
        private uint temporalRollsConsumed;
        private bool grabBlocked;
        /// <summary>
        /// SyncScrapValue returns early while this is true, so a value this component writes is not
        /// read back as a new base value.
        /// </summary>
        private bool settingScrapValue;

        private static readonly Color32 rusticScanBorderColor = new Color32(0x5C, 0x35, 0x18, 0xff);
        private static readonly Color32 rusticScanTextColor = new Color32(0xD7, 0x9A, 0x5B, 0xff);
        private static readonly Color32 temporalScanBorderColor = new Color32(0x00, 0x80, 0x77, 0xff);
        private static readonly Color32 temporalScanTextColor = new Color32(0x4C, 0xFF, 0x7A, 0xff);

        internal string HeldName => PrefixedText(this.item.itemProperties.itemName, this.CurrentPrefix);
        internal string RusticHeldName => PrefixedText(this.item.itemProperties.itemName, this.settings.RusticPrefix);
        internal string TemporalHeldName => PrefixedText(this.item.itemProperties.itemName, this.settings.TemporalPrefix);
        internal string CollectedName => this.HeldName + " collected!";

        /// <summary>
        /// None has no prefix, so HeldName in None mode is the plain item name.
        /// </summary>
        private string CurrentPrefix => this.itemMode switch
        {
            TemporalStormItemMode.Rustic => this.settings.RusticPrefix,
            TemporalStormItemMode.Temporal => this.settings.TemporalPrefix,
            _ => string.Empty
        };

        /// <summary>
        /// None uses 1, leaving the base value unchanged.
        /// </summary>
        private float CurrentScrapValueMultiplier => this.itemMode switch
        {
            TemporalStormItemMode.Rustic => this.settings.RusticScrapValueMultiplier,
            TemporalStormItemMode.Temporal => this.settings.TemporalScrapValueMultiplier,
            _ => 1f
        };

        /// <summary>
        /// Gives false, with color left at default, for items without this component or still in
        /// None mode. Otherwise it reports the glow color for Temporal and the rust color for
        /// Rustic.
        /// </summary>
        internal static bool LightColorForFlashlight(FlashlightItem flashlight, out Color color)
        {
            color = default;
            if (!flashlight.TryGetComponent(out ItemEffect itemEffect) ||
                (itemEffect.itemMode != TemporalStormItemMode.Rustic &&
                 itemEffect.itemMode != TemporalStormItemMode.Temporal))
            {
                return false;
            }

            color = itemEffect.itemMode == TemporalStormItemMode.Temporal
                ? itemEffect.settings.TemporalGlowColor
                : itemEffect.settings.RustColor;
            return true;
        }

        /// <summary>
        /// OriginalValue is read when the first effect blocks an asset; Count is how many effects
        /// are blocking it right now.
        /// </summary>
        private class GrabBlockState
        {
            public bool OriginalValue;
            public int Count;
        }

        /// <summary>
        /// Refuses when there are no settings, when the item is a temporal gear, or when it is not
        /// conductive metal and includeNonConductive is false. An existing component is reused
        /// rather than added again, and its includeNonConductive flag can be raised here but is
        /// never lowered. Returns true whether the component was just added or was already there.
        /// </summary>
        internal static bool Attach(GrabbableObject item, out ItemEffect itemEffect, bool includeNonConductive = false)
        {
            itemEffect = null;
            ItemEffectState settings = ItemEffectHelpers.Settings;
            if (settings == null ||
                item.GetComponent<TemporalGearItem>() != null ||
                !item.itemProperties.isConductiveMetal && !includeNonConductive)
            {
                return false;
            }

            ScanNodeProperties scanNode = item.GetComponentInChildren<ScanNodeProperties>(true);
            if (!item.TryGetComponent(out itemEffect))
            {
                itemEffect = item.gameObject.AddComponent<ItemEffect>();
                itemEffect.Initialise(item, scanNode, settings, includeNonConductive);
            }
            else if (includeNonConductive)
            {
                itemEffect.includeNonConductive = true;
            }

            return true;
        }

        /// <summary>
        /// Blank or whitespace text yields the prefix alone with its spaces trimmed: a prefix "X "
        /// with an empty header gives "X". Otherwise the prefix is put straight in front of the
        /// text.
        /// </summary>
        private static string PrefixedText(string text, string prefix) =>
            string.IsNullOrWhiteSpace(text) ? prefix.Trim() : prefix + text;

        /// <summary>
        /// Items with no scan node found among their children get the field written directly; all
        /// others go through GrabbableObject.SetScrapValue.
        /// </summary>
        internal static void SetScrapValue(GrabbableObject item, int scrapValue)
        {
            if (item.GetComponentInChildren<ScanNodeProperties>() == null)
            {
                item.scrapValue = scrapValue;
            }
            else
            {
                item.SetScrapValue(scrapValue);
            }
        }

        /// <summary>
        /// Unregistering first stops further instability pushes. Releasing the grab block lowers
        /// the shared count, so the asset flag is restored once no other effect blocks it.
        /// </summary>
        private void OnDestroy()
        {
            TemporalInstabilityAPI.Unregister(this);

            this.BlockGrab(false);

            this.StopCoroutine(this.materialBuildCoroutine);
            CoroutineTools.Stop(this, ref this.temporalVibrationCoroutine);
            this.visuals.Dispose();
        }

        /// <summary>
        /// The base scrap value and header text are captured before ApplyScrapValue and ShowMode
        /// run, because both build from them. The component registers with the server feed on a
        /// server and with the client feed elsewhere.
        /// </summary>
        private void Initialise(GrabbableObject newItem, ScanNodeProperties scanNode, ItemEffectState itemEffectSettings, bool allowNonConductive)
        {
            this.item = newItem;
            this.scanNodeProperties = scanNode;
            this.settings = itemEffectSettings;
            this.includeNonConductive = allowNonConductive;
            this.itemAudioSource = this.item.GetComponent<AudioSource>();
            this.originalScrapValue = this.item.scrapValue;
            this.originalHeaderText = this.scanNodeProperties == null ? string.Empty : this.scanNodeProperties.headerText;
            ulong networkObjectId = this.item.NetworkObjectId;
            // The map seed plus a fixed offset is XORed with the low and high 32 bits of the
            // 64-bit network id, so both halves affect the seed, and the result is then mixed.
            this.itemSeed = ItemUtils.Mix(
                (uint)(StartOfRound.Instance.randomMapSeed + 69) ^
                (uint)networkObjectId ^
                (uint)(networkObjectId >> 32));
            // An item that starts in the ship begins paused: its radar icon is removed and the
            // visuals are created as inactive through the last constructor argument.
            this.itemPausedInShip = this.item.isInShipRoom;
            if (this.itemPausedInShip && this.item.radarIcon != null)
            {
                Destroy(this.item.radarIcon.gameObject);
                this.item.radarIcon = null;
            }

            Transform scanCenter = null;
            if (this.scanNodeProperties != null)
            {
                // The scan color override is only added when a scan node exists, so scanColor
                // stays null for items without one and ShowMode skips it.
                this.scanColor = this.item.gameObject.AddComponent<ForceScanColorOnItem>();
                this.scanColor.grabbableObject = this.item;
                scanCenter = this.scanNodeProperties.transform;
            }

            this.visuals = new ItemEffectVisuals(this.item, scanCenter, this.settings, this.itemSeed, !this.itemPausedInShip);

            this.itemMode = TemporalStormItemMode.None;
            this.itemInstabilityBuildupLevel = 0f;
            this.itemVisualProgress = 0f;
            this.temporalRollsConsumed = 0;
            // A negative starting value is stored as the base but written as 0.
            this.ApplyScrapValue(Mathf.Max(0, this.originalScrapValue));
            this.ShowMode();
            this.materialBuildCoroutine = this.StartCoroutine(this.visuals.PrebuildMaterials());

            TemporalInstabilityFeed source = NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer
                ? TemporalInstabilityFeed.Server
                : TemporalInstabilityFeed.Client;
            TemporalInstabilityAPI.Register(this, source);
        }

        /// <summary>
        /// The level is always stored, but it only changes buildup or mode while the item is
        /// outside the ship.
        /// </summary>
        public void SetTemporalInstabilityLevel(float value)
        {
            this.latestTemporalInstabilityLevel = Utility.ClampInstability(value);
            if (!this.itemPausedInShip)
            {
                this.FeedInstability(this.latestTemporalInstabilityLevel);
            }
        }

        /// <summary>
        /// Precedence matters here: it refuses when Dawn does not allow the item, or when the item
        /// is neither Temporal nor Rustic with buildup at or above RustStartInstability. A None
        /// item, or a Rustic one below the threshold, is never saved.
        /// </summary>
        internal bool WriteDawnSaveEntry(out TemporalStormSavedItem savedItem)
        {
            savedItem = null;
            if (!DawnConfigUtils.CanUseDawnItem(this.item, this.includeNonConductive, DawnItemPersistenceMode.PersistShip) ||
                this.itemMode != TemporalStormItemMode.Temporal &&
                (this.itemMode != TemporalStormItemMode.Rustic || this.itemInstabilityBuildupLevel < this.settings.RustStartInstability))
            {
                return false;
            }

            savedItem = new TemporalStormSavedItem
            {
                ItemNamespacedKey = FindItems.DawnKey(this.item).ToString(),
                ItemName = this.item.itemProperties.itemName,
                Position = this.item.transform.position,
                ItemSeed = this.itemSeed,
                ScrapValue = this.item.scrapValue,
                RusticLevel = this.itemInstabilityBuildupLevel,
                VisualAmount = this.itemVisualProgress,
                State = (int)this.itemMode,
                TemporalRollsConsumed = this.temporalRollsConsumed,
                IncludeNonConductive = this.includeNonConductive
            };
            return true;
        }

        internal void ReadDawnSaveEntry(TemporalStormSavedItem savedItem)
        {
            // The saved seed replaces the one built in Initialise, so the rolls and visuals follow
            // the saved item rather than the new network id.
            this.itemSeed = savedItem.ItemSeed;
            this.itemInstabilityBuildupLevel = Utility.ClampInstability(savedItem.RusticLevel);
            this.itemMode = (TemporalStormItemMode)savedItem.State;
            // A saved Temporal item has every roll marked consumed whatever mask was stored; other
            // modes keep their saved mask.
            this.temporalRollsConsumed = this.itemMode == TemporalStormItemMode.Temporal
                ? this.settings.GetAllTemporalRollsConsumedMask()
                : savedItem.TemporalRollsConsumed;
            this.itemVisualProgress = Mathf.Clamp01(savedItem.VisualAmount);
            this.visuals.SetSeed(this.itemSeed);
            // A None item keeps its live base value; a Rustic or Temporal item takes its saved
            // value, which includes the mode multiplier, and recovers its base from it.
            if (this.itemMode == TemporalStormItemMode.None)
            {
                this.ApplyScrapValue(Mathf.Max(0, this.originalScrapValue));
            }
            else
            {
                this.SetAuthoritativeScrapValue(savedItem.ScrapValue);
            }
            // ShowMode runs last so the grab block, scan colors, lights and header match the
            // restored mode.
            this.ShowMode();
        }

        /// <summary>
        /// The incoming value becomes the new base, and Rustic or Temporal items write it back
        /// scaled. For example, base 40 with multiplier 1.5 writes 60, and that write cannot
        /// reenter because settingScrapValue is set during it.
        /// </summary>
        internal void SyncScrapValue(int scrapValue)
        {
            if (this.settingScrapValue)
            {
                return;
            }

            this.originalScrapValue = scrapValue;
            if (this.itemMode != TemporalStormItemMode.None)
            {
                this.ApplyScrapValue(Mathf.Max(0, Mathf.RoundToInt(this.originalScrapValue * this.CurrentScrapValueMultiplier)));
            }

            // A LungProp keeps its value hidden on the scan node however it was changed.
            if (this.item is LungProp && this.scanNodeProperties != null)
            {
                this.scanNodeProperties.subText = "Value: ???";
            }
        }

        /// <summary>
        /// Writes the given value as it is, then recovers the base from it. For example, 60 in a
        /// mode with multiplier 1.5 gives base round(60 / 1.5) = 40; in None the base is the value
        /// itself.
        /// </summary>
        internal void SetAuthoritativeScrapValue(int scrapValue)
        {
            int authoritativeValue = Mathf.Max(0, scrapValue);
            this.settingScrapValue = true;
            SetScrapValue(this.item, authoritativeValue);
            this.settingScrapValue = false;

            this.originalScrapValue = this.itemMode == TemporalStormItemMode.None
                ? authoritativeValue
                : Mathf.Max(0, Mathf.RoundToInt(authoritativeValue / this.CurrentScrapValueMultiplier));
            if (this.item is LungProp && this.scanNodeProperties != null)
            {
                this.scanNodeProperties.subText = "Value: ???";
            }
        }

        /// <summary>
        /// Only Rustic and Temporal are valid targets. Temporal is final: later calls change
        /// nothing and return true only when Temporal is asked for again. Without forcing, Temporal
        /// needs a Rustic item; forcing jumps buildup to full rust and marks every roll consumed. A
        /// Rustic target is accepted from None or Rustic, and applying it again just rewrites value
        /// and visuals.
        /// </summary>
        internal bool SetMode(TemporalStormItemMode targetMode, bool forced)
        {
            if (targetMode != TemporalStormItemMode.Rustic && targetMode != TemporalStormItemMode.Temporal)
            {
                return false;
            }

            if (this.itemMode == TemporalStormItemMode.Temporal)
            {
                return targetMode == TemporalStormItemMode.Temporal;
            }

            if (targetMode == TemporalStormItemMode.Temporal)
            {
                if (!forced && this.itemMode != TemporalStormItemMode.Rustic)
                {
                    return false;
                }

                if (forced)
                {
                    this.itemInstabilityBuildupLevel = this.settings.FullRustInstability;
                    // The low 24 bits of a mixed seed divided by 2^24 give a fraction in [0, 1),
                    // which Lerp maps to [0.3, 1]: a fraction of 0.5 gives 0.65.
                    this.itemVisualProgress = Mathf.Lerp(
                        0.3f,
                        1f,
                        (ItemUtils.Mix(this.itemSeed ^ 0xdcb1c81u) & 0xffffffu) / 16777216f);
                    this.temporalRollsConsumed = this.settings.GetAllTemporalRollsConsumedMask();
                }
            }
            else if (forced)
            {
                this.itemInstabilityBuildupLevel = this.settings.FullRustInstability;
                // A forced Rustic item shows the visual progress of full rust.
                this.itemVisualProgress = this.settings.EvaluateVisualProgress(1f);
                this.temporalRollsConsumed = this.settings.GetAllTemporalRollsConsumedMask();
            }

            this.itemMode = targetMode;
            // The value is recomputed from the base each time, so a Rustic item promoted to
            // Temporal uses only the Temporal multiplier.
            this.ApplyScrapValue(Mathf.Max(0, Mathf.RoundToInt(this.originalScrapValue * this.CurrentScrapValueMultiplier)));
            this.ShowMode();
            Log.Debug($"Applied {targetMode} item effect to {this.item.itemProperties.itemName}");

            if (targetMode == TemporalStormItemMode.Rustic)
            {
                return true;
            }

            // The shake only starts when none is running and both its duration and distance are
            // positive. The status sound plays on every successful Temporal change.
            if (this.temporalVibrationCoroutine == null &&
                this.settings.TemporalVibrationSeconds > 0f &&
                this.settings.TemporalVibrationDistance > 0f)
            {
                CoroutineTools.Start(this, ref this.temporalVibrationCoroutine, this.TemporalVibration());
            }

            AudioTools.PlayOneShot(this.itemAudioSource, this.settings.TemporalStatusClip);
            return true;
        }

        /// <summary>
        /// Writes the shown value only; originalScrapValue is left alone, so callers pass a value
        /// already scaled from the base.
        /// </summary>
        private void ApplyScrapValue(int scrapValue)
        {
            this.settingScrapValue = true;
            SetScrapValue(this.item, scrapValue);
            this.settingScrapValue = false;

            if (this.item is LungProp && this.scanNodeProperties != null)
            {
                this.scanNodeProperties.subText = "Value: ???";
            }
        }

        /// <summary>
        /// Acts only when ship membership changes. Entering removes the radar icon and pauses the
        /// visuals; leaving replays only the latest stored level, so a higher level reported while
        /// the item was paused and since lowered is not applied.
        /// </summary>
        internal void RefreshShipState()
        {
            bool inShip = this.item.isInShipRoom;
            if (this.itemPausedInShip == inShip)
            {
                return;
            }

            this.itemPausedInShip = inShip;
            if (inShip && this.item.radarIcon != null)
            {
                Destroy(this.item.radarIcon.gameObject);
                this.item.radarIcon = null;
            }

            this.visuals.SetShipPaused(inShip);
            if (!inShip)
            {
                this.FeedInstability(this.latestTemporalInstabilityLevel);
            }
        }

        private void FeedInstability(float instabilityLevel)
        {
            // A Temporal item ignores instability completely.
            if (this.itemMode == TemporalStormItemMode.Temporal)
            {
                return;
            }

            float nextBuildup = Mathf.Max(this.itemInstabilityBuildupLevel, Utility.ClampInstability(instabilityLevel));
            // Below the rust threshold only the None visuals are refreshed, and buildup is not
            // stored.
            if (nextBuildup < this.settings.RustStartInstability)
            {
                this.visuals.Show(TemporalStormItemMode.None, this.itemVisualProgress);
                return;
            }

            // The first time the threshold is crossed, the item becomes Rustic without forcing,
            // which leaves buildup and rolls untouched.
            if (this.itemMode == TemporalStormItemMode.None)
            {
                this.SetMode(TemporalStormItemMode.Rustic, false);
            }

            // When buildup did not rise, only the visuals are refreshed and no rolls run, so
            // repeating the same level costs nothing.
            if (Mathf.Approximately(nextBuildup, this.itemInstabilityBuildupLevel))
            {
                this.visuals.Show(TemporalStormItemMode.Rustic, this.itemVisualProgress);
                return;
            }

            this.itemInstabilityBuildupLevel = nextBuildup;
            this.itemVisualProgress = Mathf.Max(
                this.itemVisualProgress,
                this.settings.EvaluateVisualProgress(
                    Utility.InstabilityProgress(this.itemInstabilityBuildupLevel, this.settings.RustStartInstability, this.settings.FullRustInstability)));

            // Each roll fires once, when buildup first reaches its threshold, and draws a
            // seed-based sample in [0, 1). For example, if roll 2 has threshold 0.6 and chance
            // 0.25, buildup reaching 0.7 sets bit 4, and a sample of 0.1 is below 0.25, so the
            // item turns Temporal and the later rolls are left unevaluated.
            int rollCount = Mathf.Min(this.settings.TemporalRollCount, 32);
            for (int roll = 0; roll < rollCount; roll++)
            {
                uint rollMask = 1u << roll;
                if ((this.temporalRollsConsumed & rollMask) != 0 ||
                    this.itemInstabilityBuildupLevel < this.settings.GetTemporalRollInstability(roll))
                {
                    continue;
                }

                this.temporalRollsConsumed |= rollMask;
                // XORing in the roll index times a constant gives each roll its own sample from
                // the same seed.
                float sample = (ItemUtils.Mix(this.itemSeed ^ 0xbadcafeu ^ (uint)(roll * 0x5f356495)) & 0xffffffu) / 16777216f;
                if (sample < this.settings.GetTemporalRollChance(roll))
                {
                    this.SetMode(TemporalStormItemMode.Temporal, false);
                    return;
                }
            }

            this.visuals.Show(TemporalStormItemMode.Rustic, this.itemVisualProgress);
        }

        private void ShowMode()
        {
            // Both tagged modes block grabbing before the game starts; None releases this
            // instance's block.
            this.BlockGrab(this.itemMode == TemporalStormItemMode.Rustic || this.itemMode == TemporalStormItemMode.Temporal);
            this.visuals.Show(this.itemMode, this.itemVisualProgress);

            bool tagged = this.itemMode == TemporalStormItemMode.Rustic || this.itemMode == TemporalStormItemMode.Temporal;
            if (this.scanColor != null)
            {
                this.scanColor.enabled = tagged;
                if (tagged)
                {
                    this.scanColor.borderColor = this.itemMode == TemporalStormItemMode.Temporal
                        ? temporalScanBorderColor
                        : rusticScanBorderColor;
                    this.scanColor.textColor = this.itemMode == TemporalStormItemMode.Temporal
                        ? temporalScanTextColor
                        : rusticScanTextColor;
                }
            }

            if (tagged)
            {
                Color lightColor = this.itemMode == TemporalStormItemMode.Temporal
                    ? this.settings.TemporalGlowColor
                    : this.settings.RustColor;
                // Inactive child lights are included, so lights that switch on later also carry
                // the mode color.
                foreach (Light light in this.item.GetComponentsInChildren<Light>(true))
                {
                    light.color = lightColor;
                }
            }

            if (this.scanNodeProperties != null)
            {
                this.scanNodeProperties.headerText = PrefixedText(this.originalHeaderText, this.CurrentPrefix);
            }
        }

        /// <summary>
        /// Each instance adds at most one count. The first blocker records the asset's flag and the
        /// last one to release restores it. For example, two Rustic items sharing an asset give
        /// count 2; destroying one leaves 1 and the flag false, and destroying the second restores
        /// the flag and removes the entry.
        /// </summary>
        private void BlockGrab(bool block)
        {
            if (this.grabBlocked == block)
            {
                return;
            }

            Item itemProperties = this.item.itemProperties;
            if (block)
            {
                if (!grabBlocks.TryGetValue(itemProperties, out GrabBlockState state))
                {
                    state = new GrabBlockState { OriginalValue = itemProperties.canBeGrabbedBeforeGameStart };
                    grabBlocks[itemProperties] = state;
                }

                state.Count++;
                itemProperties.canBeGrabbedBeforeGameStart = false;
                this.grabBlocked = true;
                return;
            }

            GrabBlockState blockState = grabBlocks[itemProperties];
            this.grabBlocked = false;
            if (--blockState.Count > 0)
            {
                return;
            }

            itemProperties.canBeGrabbedBeforeGameStart = blockState.OriginalValue;
            grabBlocks.Remove(itemProperties);
        }

        /// <summary>
        /// A sine envelope takes the offset from zero up to the full distance at mid-duration and
        /// back to zero. Each axis reads Perlin noise at its own offsets and scales, remapped from
        /// [0, 1] to [-1, 1]. The 0.01 floor keeps the division defined.
        /// </summary>
        private IEnumerator TemporalVibration()
        {
            Transform target = this.item.transform;
            Vector3 baseLocalPosition = target.localPosition;
            float duration = Mathf.Max(0.01f, this.settings.TemporalVibrationSeconds);
            float elapsedSeconds = 0f;
            while (elapsedSeconds < duration)
            {
                elapsedSeconds += Time.deltaTime;
                float normalizedTime = Mathf.Clamp01(elapsedSeconds / duration);
                float envelope = Mathf.Sin(normalizedTime * Mathf.PI);
                float currentDistance = this.settings.TemporalVibrationDistance * envelope;
                float noiseX = Time.time * this.settings.TemporalVibrationFrequency;
                target.localPosition = baseLocalPosition + new Vector3(
                    (Mathf.PerlinNoise(noiseX, 0f) - 0.5f) * 2f,
                    (Mathf.PerlinNoise(11.37f, noiseX * 1.31f) - 0.5f) * 2f,
                    (Mathf.PerlinNoise(noiseX * 1.73f, 23.91f) - 0.5f) * 2f) * currentDistance;
                yield return null;
            }

            // Restoring the starting local position undoes any leftover offset, and clearing the
            // handle lets SetMode start the shake again.
            target.localPosition = baseLocalPosition;
            this.temporalVibrationCoroutine = null;
        }
    }
}
