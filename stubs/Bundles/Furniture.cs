// Stand-in for the mod's ship furniture prefabs in its bundle: the Resonator, the Scales of Justice and the
// Temporal Instability Meter, each a placeable ship object (NetworkObject, AutoParentToShip, PlaceableShipObject)
// with the parts its serialized fields read, InteractTriggers wired as the prefabs wire them, and blank art. They
// are added to the ship's unlockables list (the game's UnlockablesList asset) as the content library does.
using TemporalStormWeather.Unlockables;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using static Bundles.Weather;

namespace Bundles
{
    public static class Furniture
    {
        /// <summary>The game's list of ship unlockables, which the host's StartOfRound uses.</summary>
        public static readonly UnlockablesList ShipUnlockables = NewList();

        static UnlockablesList NewList()
        {
            var list = ScriptableObject.CreateInstance<UnlockablesList>();
            list.unlockables = new System.Collections.Generic.List<UnlockableItem>();
            return list;
        }

        public static void Register()
        {
            Add("Resonator", Resonator());
            Add("Scales of Justice", Scales());
            Add("Temporal Instability Meter", Meter());
        }

        static void Add(string name, GameObject prefab)
        {
            int id = ShipUnlockables.unlockables.Count;
            prefab.GetComponent<AutoParentToShip>().unlockableID = id;
            prefab.GetComponentInChildren<PlaceableShipObject>().unlockableID = id;
            ShipUnlockables.unlockables.Add(new UnlockableItem { unlockableName = name, prefabObject = prefab });
        }

        // The root of a ship furniture prefab, with its placement collider.
        static GameObject ShipObject(string name)
        {
            var root = GameObject.CreateAsset(name);
            root.AddComponent<NetworkObject>();
            var parent = root.AddComponent<AutoParentToShip>();
            var placement = Child(root, "PlacementCollider");
            placement.AddComponent<BoxCollider>().isTrigger = true;
            placement.AddComponent<PlaceableShipObject>().parentObject = parent;
            return root;
        }

        static InteractTrigger Trigger(GameObject parent, string name, Vector3 localPosition, string hoverTip)
        {
            var go = Child(parent, name);
            go.layer = LayerMask.NameToLayer("InteractableObject");
            go.tag = "InteractTrigger";
            go.transform.localPosition = localPosition;
            var collider = go.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            collider.size = Vector3.one * 0.3f;
            var trigger = go.AddComponent<InteractTrigger>();
            trigger.interactable = true;
            trigger.hoverTip = hoverTip;
            trigger.onInteract = new InteractEvent();
            return trigger;
        }

        static GameObject Resonator()
        {
            var root = ShipObject("Resonator");
            var resonator = root.AddComponent<ResonatorSurface>();
            resonator.parentTo = root.GetComponent<NetworkObject>();
            var slot = Trigger(root, "CylinderSlot", new Vector3(0.4f, 1f, 0f), "Insert Tuning Cylinder : [E]");
            slot.onInteract.AddPersistentListener(resonator, nameof(ResonatorSurface.PlaceObject));
            resonator.triggerScript = slot;
            var start = Trigger(root, "StartButton", new Vector3(-0.4f, 1f, 0f), "Start Resonator : [E]");
            start.onInteract.AddPersistentListener(resonator, nameof(ResonatorSurface.StartResonator));
            var placement = Child(root, "CylinderPlacement");
            placement.transform.localPosition = new Vector3(0.4f, 1f, 0f);
            var scanNode = Child(root, "ScanNode").AddComponent<ScanNodeProperties>();
            scanNode.headerText = "Resonator";
            resonator.Set("cylinderPlacement", placement.transform)
                .Set("scanNodeProperties", scanNode)
                .Set("playingInteractCollider", start.GetComponent<BoxCollider>())
                .Set("resonatorStartInteractTrigger", start)
                .Set("resonatorAnimator", Child(root, "Model").AddComponent<Animator>())
                .Set("resonatorAudioSource", Source(root, "ResonatorAudio", null))
                .Set("cylinderPlacedClip", Clip("CylinderPlaced", 0.5f))
                .Set("cylinderRemovedClip", Clip("CylinderRemoved", 0.5f))
                .Set("resonatorStartedClip", Clip("ResonatorStarted", 2f))
                .Set("audioReactiveScaleTarget", Child(root, "Horn").transform);
            return root;
        }

        static GameObject Scales()
        {
            var root = ShipObject("ScalesOfJustice");
            var scales = root.AddComponent<ScalesOfJustice>();
            scales.parentTo = root.GetComponent<NetworkObject>();
            var beam = Child(root, "BalanceBeam");
            beam.transform.localPosition = new Vector3(0f, 1f, 0f);
            // The beam turns by a negative angle when the left pan is the heavier: the left pan hangs at +x, so it
            // goes down.
            (Transform pivot, Transform pan, InteractTrigger trigger) Side(string side, float x)
            {
                var pivot = Child(beam, "Pivot" + side + "Suspension");
                pivot.transform.localPosition = new Vector3(x, 0f, 0f);
                var pan = Child(pivot, side + "Item");
                pan.transform.localPosition = new Vector3(0f, -0.4f, 0f);
                return (pivot.transform, pan.transform, Trigger(pivot, side + "PlacementTrigger", new Vector3(0f, -0.35f, 0f), "Place item : [E]"));
            }
            var left = Side("Left", 0.4f);
            var right = Side("Right", -0.4f);
            scales.Set("leftItemTransform", left.pan).Set("rightItemTransform", right.pan)
                .Set("leftPlacementTrigger", left.trigger).Set("rightPlacementTrigger", right.trigger)
                .Set("balanceBeam", beam.transform)
                .Set("pivotLeftSuspension", left.pivot).Set("pivotRightSuspension", right.pivot)
                .Set("weightAudioSource", Source(root, "WeightAudio", null))
                .Set("scaleLoweredClip", Clip("ScaleLowered", 1f))
                .Set("scaleUnloweredClip", Clip("ScaleUnlowered", 1f));
            return root;
        }

        static GameObject Meter()
        {
            var root = ShipObject("TemporalInstabilityMeter");
            var meter = root.AddComponent<TemporalInstabilityMeter>();
            var needle = Child(root, "Needle");
            needle.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            meter.Set("needle", needle.transform).Set("warningLabel", Child(root, "WarningLabel").AddComponent<TextMeshProUGUI>());
            return root;
        }
    }
}
