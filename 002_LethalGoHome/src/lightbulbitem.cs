/*
 * A grabbable lightbulb whose only saved state is healthUsed, stored as 1 or 0. When the owning
 * player grabs it, a find is reported through BulbHealth; when they press use, a use is sent. Its
 * model comes from GameVisuals at Start, and a warning is logged if that fails.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace LethalGoHome
{
    // A lightbulb that can be used for health once the upgrade is owned.
    public sealed class LightbulbItem : GrabbableObject
    {
        /// <summary>
        /// Persisted through the save hooks; any saved value other than 1 loads as false.
        /// </summary>
        internal bool healthUsed;

        public override void SetControlTipsForItem()
        {
            ControlLabels.ItemTips(
                new[] { "Use for health after upgrade : " + ControlLabels.Activate },
                itemProperties);
        }

        public override int GetItemDataToSave()
        {
            return healthUsed ? 1 : 0;
        }

        public override void LoadItemSaveData(int data)
        {
            healthUsed = (data == 1);
        }

        public override void GrabItem()
        {
            base.GrabItem();
            if (playerHeldBy != null && playerHeldBy.IsOwner)
                BulbHealth.SendFound();
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            // Only the button press, not its release, sends a use, and only the client that owns
            // the holding player sends it.
            if (buttonDown && playerHeldBy != null && playerHeldBy.IsOwner)
                BulbHealth.SendUse(this);
        }

        public override void Start()
        {
            if (!GameVisuals.TryLightbulb(this))
                Plugin.Log.LogWarning("Lightbulb model could not be built; "
                    + "check the GameAssets folder.");
            base.Start();
        }
    }
}
