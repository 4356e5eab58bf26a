/*
 * Runs an in-game coroutine that exercises the lightbulb health upgrade from start to finish. It
 * wipes the saved and in-memory bulb state, then drives the lock, the five-day unlock, the
 * terminal store text and purchases, the found upgrade item, and using a bulb for extra health.
 * Private BulbHealth state is read and written through BulbField and SetBulbField, and DayPassed
 * and AddToStore are called by reflection, so renaming those members breaks the test only at run
 * time. Waits between steps give spawns, grabs and drops time to settle before each Check reads
 * the result. It ends by checking the HUD's text, placement, glyph and layout, then takes a
 * screenshot.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LethalGoHome
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// The start, dir and yaw arguments place the player and every spawned item relative to one
        /// spot. Items are matched by exact itemName, and if either is missing the test records one
        /// failure and stops.
        /// </summary>
        static IEnumerator BulbHealthTest(List<Item> items, PlayerControllerB p, Vector3 start, Vector3 dir, float yaw)
        {
            Item bulbItem = items.FirstOrDefault(x => x != null && x.itemName == "Lightbulb");
            Item upgradeItem = items.FirstOrDefault(x => x != null && x.itemName == "Lightbulb health upgrade");
            if (bulbItem == null || upgradeItem == null)
            {
                Fail("lightbulb health test", "lightbulb items not registered");
                yield break;
            }

            // The held item is dropped first so the later GrabAt can pick up the bulb, and the
            // one-second wait lets the drop finish.
            if (p.isHoldingObject)
            {
                p.DiscardHeldObject(false, null, default(Vector3), true);
                yield return new WaitForSeconds(1f);
            }

            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            string saveFile = GameNetworkManager.Instance.currentSaveFileName;
            // Per-player keys use the Steam id, or "name_" plus the username when the id is 0.
            string playerId = p.playerSteamId != 0ul ? p.playerSteamId.ToString() : "name_" + p.playerUsername;

            // Start from a clean slate: no bulb found, no days counted, nothing installed.
            foreach (string key in new string[] { "LGH_BulbFound", "LGH_BulbDays", "LGH_BulbInstalled_" + playerId, "LGH_BulbExtra_" + playerId })
            {
                if (ES3.KeyExists(key, saveFile))
                {
                    ES3.DeleteKey(key, saveFile);
                }
            }
            // The in-memory fields are reset as well as the save keys, since clearing only the
            // keys would leave cached values behind. With haveState false and nextSync at 0, the
            // next check expects haveState to be true again after the half-second wait.
            SetBulbField("serverFound", false);
            SetBulbField("serverDays", 0);
            SetBulbField("haveState", false);
            SetBulbField("installed", false);
            SetBulbField("available", false);
            SetBulbField("extra", 0);
            SetBulbField("reserve", 0);
            SetBulbField("nextSync", 0f);
            yield return new WaitForSeconds(0.5f);

            Check("bulb upgrade starts locked", BulbField<bool>("haveState") && !BulbHealth.IsAvailable && !BulbHealth.IsInstalled, string.Format("haveState={0}", BulbField<bool>("haveState")));
            // With 1000 credits, a refused purchase here can only be caused by the lock and not by
            // the price.
            terminal.groupCredits = 1000;
            BulbHealth.BuyUpgrade();
            yield return new WaitForSeconds(0.3f);

            Check("buying while locked is refused", !BulbHealth.IsInstalled && terminal.groupCredits == 1000, string.Format("credits {0}", terminal.groupCredits));
            // The player stands 1.3 units back along dir, and the bulb spawns 0.4 units back, so
            // the bulb is 0.9 units in front of the player.
            p.TeleportPlayer(start - dir * 1.3f, true, yaw, false, true);
            yield return new WaitForSeconds(0.5f);

            LightbulbItem bulb = Spawn(bulbItem.spawnPrefab, start - dir * 0.4f, yaw) as LightbulbItem;
            yield return new WaitForSeconds(1.2f);
            yield return GrabAt(p, bulb, bulb.transform.position);
            yield return new WaitForSeconds(0.5f);

            // Picking up the bulb must set serverFound while the upgrade stays unavailable.
            Check("picking up a lightbulb starts the 5-day wait", bulb.isHeld && BulbField<bool>("serverFound") && !BulbHealth.IsAvailable, string.Format("held={0}, found={1}, days={2}", bulb.isHeld, BulbField<bool>("serverFound"), BulbField<int>("serverDays")));
            // DayPassed is invoked with a null target, so it is static. Four calls followed by a
            // fifth test the boundary: after four days the upgrade is still locked, and the fifth
            // day unlocks it.
            MethodInfo dayPassed = AccessTools.Method(typeof(BulbHealth), "DayPassed");
            for (int i = 0; i < 4; i++)
            {
                dayPassed.Invoke(null, null);
            }
            yield return new WaitForSeconds(0.3f);

            Check("still locked after 4 days", !BulbHealth.IsAvailable, string.Format("days {0}", BulbField<int>("serverDays")));
            dayPassed.Invoke(null, null);
            yield return new WaitForSeconds(0.3f);

            Check("unlocks after 5 days", BulbHealth.IsAvailable && !BulbHealth.IsInstalled, string.Format("days {0}", BulbField<int>("serverDays")));
            // A throwaway node containing the [buyableItemsList] placeholder is passed to
            // AddToStore. Because args[1] is read back afterwards, that parameter returns the
            // edited store text.
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = "[buyableItemsList]";
            object[] args = new object[] { node, "STORE" };
            AccessTools.Method(typeof(HealthUpgradeAccess), "AddToStore").Invoke(null, args);
            string storeText = (string)args[1];
            Check("terminal store lists the upgrade", storeText.Contains("LIGHTBULB HEALTH"), storeText.Replace("\n", " ").Trim());
            string screen = TypeTerminal(terminal, "bulb upgrade");
            Check("typing BULB UPGRADE shows the details", screen.Contains("Install for one player: $" + BulbHealth.Price.ToString()), screen.Replace("\n", " ").Trim());
            // After the unlock, zero credits checks that a purchase is refused for lack of funds.
            terminal.groupCredits = 0;
            BulbHealth.BuyUpgrade();
            yield return new WaitForSeconds(0.3f);

            Check("buying without enough credits is refused", !BulbHealth.IsInstalled && terminal.groupCredits == 0, string.Format("credits {0}", terminal.groupCredits));
            terminal.groupCredits = 1000;
            screen = TypeTerminal(terminal, "buy bulb upgrade");
            yield return new WaitForSeconds(0.4f);

            Check("typing BUY BULB UPGRADE sends the purchase", screen.Contains("Purchase requested"), screen.Replace("\n", " ").Trim());
            // The credit check is exact: starting from 1000 with a price of 200, 800 must remain.
            Check("buying the upgrade installs it and takes the price", BulbHealth.IsInstalled && terminal.groupCredits == 1000 - BulbHealth.Price, string.Format("price {0}, credits now {1}", BulbHealth.Price, terminal.groupCredits));
            screen = TypeTerminal(terminal, "bulb upgrade");
            Check("the terminal says the upgrade is already installed", screen.Contains("already have this upgrade"), screen.Replace("\n", " ").Trim());
            BulbHealth.BuyUpgrade();
            yield return new WaitForSeconds(0.3f);

            // Credits still equal 1000 minus the price, which proves the second attempt charged
            // nothing.
            Check("buying a second time is refused", terminal.groupCredits == 1000 - BulbHealth.Price, string.Format("credits {0}", terminal.groupCredits));
            // The purchase is undone, both in the save and in memory, so the found-item path
            // starts from a not-installed state.
            if (ES3.KeyExists("LGH_BulbInstalled_" + playerId, saveFile))
            {
                ES3.DeleteKey("LGH_BulbInstalled_" + playerId, saveFile);
            }
            SetBulbField("haveState", false);
            SetBulbField("installed", false);
            SetBulbField("nextSync", 0f);
            yield return new WaitForSeconds(0.5f);

            // This drops the bulb picked up earlier; it stays where it falls and is grabbed again
            // later.
            p.DiscardHeldObject(false, null, default(Vector3), true);
            yield return new WaitForSeconds(0.8f);

            // Vector3.Cross(dir, Vector3.up) is a horizontal vector perpendicular to dir, so the
            // upgrade spawns 0.5 units to the side of the bulb's spot and the two items don't
            // overlap.
            HealthUpgradeItem upgrade = Spawn(upgradeItem.spawnPrefab, start - dir * 0.4f + Vector3.Cross(dir, Vector3.up) * 0.5f, yaw) as HealthUpgradeItem;
            yield return new WaitForSeconds(1.2f);
            yield return GrabAt(p, upgrade, upgrade.transform.position);
            yield return new WaitForSeconds(0.4f);

            // Passing true presses use on the held item as the local client would.
            upgrade.UseItemOnClient(true);
            yield return new WaitForSeconds(0.5f);

            Check("the found upgrade item installs it", BulbHealth.IsInstalled && upgrade.healthUsed, string.Format("installed={0}, item used={1}", BulbHealth.IsInstalled, upgrade.healthUsed));
            // The upgrade is dropped so the hands are free to take the bulb back.
            p.DiscardHeldObject(false, null, default(Vector3), true);
            yield return new WaitForSeconds(0.8f);

            yield return GrabAt(p, bulb, bulb.transform.position);
            yield return new WaitForSeconds(0.4f);

            bulb.UseItemOnClient(true);
            yield return new WaitForSeconds(0.5f);

            int extra = BulbField<int>("extra");
            int reserve = BulbField<int>("reserve");
            // One use must add exactly one extra bulb with 34 HP in reserve and mark the bulb as
            // used.
            Check("using a lightbulb adds a bulb of health", extra == 1 && reserve == 34 && bulb.healthUsed, string.Format("extra bulbs {0}, reserve {1} HP", extra, reserve));
            // A second use of the same bulb must change nothing; the check that extra is still 1
            // follows the save checks below.
            bulb.UseItemOnClient(true);
            yield return new WaitForSeconds(0.5f);

            // A GetItemDataToSave value of 1 is the used marker, and the load check below feeds
            // the same value back in.
            Check("used bulb and upgrade are saved as used", bulb.GetItemDataToSave() == 1 && upgrade.GetItemDataToSave() == 1, string.Format("bulb {0}, upgrade {1}", bulb.GetItemDataToSave(), upgrade.GetItemDataToSave()));
            // A fresh bulb is spawned away from the other two to test loading. It must start
            // unused, become used after LoadItemSaveData(1), and is despawned immediately so it
            // does not linger.
            LightbulbItem freshBulb = Spawn(bulbItem.spawnPrefab, start - dir * 0.2f - Vector3.Cross(dir, Vector3.up) * 0.6f, yaw) as LightbulbItem;
            yield return new WaitForSeconds(0.5f);

            bool usedBefore = freshBulb.healthUsed;
            freshBulb.LoadItemSaveData(1);
            Check("a saved used bulb loads as used", !usedBefore && freshBulb.healthUsed && freshBulb.GetItemDataToSave() == 1, string.Format("new bulb used={0}, after load={1}", usedBefore, freshBulb.healthUsed));
            freshBulb.NetworkObject.Despawn(true);
            Check("a used bulb can't be used again", BulbField<int>("extra") == 1, string.Format("extra bulbs {0}", BulbField<int>("extra")));

            // The HUD is found by object name, and its text must read 4 / 4.
            GameObject hud = GameObject.Find("BulbHealthHud");
            TextMeshProUGUI hudText = hud != null ? hud.GetComponentInChildren<TextMeshProUGUI>() : null;
            Check("bulb health HUD shows", hud != null && hud.activeInHierarchy && hudText != null && hudText.text.Contains("4 / 4"), hudText != null ? hudText.text : "no HUD");
            yield return new WaitForSeconds(0.6f);

            // GetWorldCorners returns bottom-left at index 0 and top-right at index 2. An overlay
            // canvas needs a null camera for WorldToScreenPoint. If the rect is missing,
            // screenRect stays default and the hudRect != null term fails the check.
            RectTransform hudRect = BulbHealth.HudRect;
            Rect screenRect = default(Rect);
            if (hudRect != null)
            {
                Vector3[] corners = new Vector3[4];
                hudRect.GetWorldCorners(corners);
                Canvas canvas = hudRect.GetComponentInParent<Canvas>();
                Camera camera = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
                Vector2 min = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
                Vector2 max = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
                screenRect = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            }
            // A tolerance of one pixel on each edge absorbs rounding at the screen border.
            Check("bulb HUD remains on screen", hudRect != null && screenRect.xMin >= -1f && screenRect.xMax <= Screen.width + 1f && screenRect.yMin >= -1f && screenRect.yMax <= Screen.height + 1f, string.Format("screen rect x {0:0}-{1:0}, y {2:0}-{3:0} of {4}x{5}", screenRect.xMin, screenRect.xMax, screenRect.yMin, screenRect.yMax, Screen.width, Screen.height));

            // Pixels with alpha above 128 are counted per half, and Unity texture rows start at
            // the bottom. For a 32-pixel-high glyph, rows 16 to 31 count as the top half, so an
            // upright bulb, with its round glass on top, has more opaque pixels there. The check
            // is skipped when the texture isn't readable.
            Texture2D glyph = BulbHealth.OriginalBulbGlyph != null ? BulbHealth.OriginalBulbGlyph.texture : null;
            if (glyph != null && glyph.isReadable)
            {
                Color32[] pixels = glyph.GetPixels32();
                int width = glyph.width;
                int height = glyph.height;
                int top = 0;
                int bottom = 0;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        if (pixels[y * width + x].a > 128)
                        {
                            if (y >= height / 2)
                            {
                                top++;
                            }
                            else
                            {
                                bottom++;
                            }
                        }
                    }
                }
                Check("HUD bulbs stand upright (round glass on top)", top > bottom, string.Format("opaque pixels: top half {0}, bottom half {1}", top, bottom));
            }

            // Images whose names start with "Bulb" are sorted left to right by anchored x.
            RectTransform[] bulbIcons = hud != null
                ? hud.GetComponentsInChildren<Image>()
                    .Where(i => i.name.StartsWith("Bulb"))
                    .Select(i => (RectTransform)i.transform)
                    .OrderBy(r => r.anchoredPosition.x)
                    .ToArray()
                : new RectTransform[0];
            // At least three icons are required, and IsZigZagStep must hold for every index from 1
            // to the last.
            bool zigZag = bulbIcons.Length >= 3 && Enumerable.Range(1, bulbIcons.Length - 1).All(i => IsZigZagStep(bulbIcons, i));
            Check("HUD bulbs zig-zag like the original", zigZag, string.Join(" ", bulbIcons.Select(r => string.Format("({0:0},{1:0})", r.anchoredPosition.x, r.anchoredPosition.y))));
            yield return ScreenShot("08_bulb_health_hud");

            // The player is left empty-handed at the end.
            if (p.isHoldingObject)
            {
                p.DiscardHeldObject(false, null, default(Vector3), true);
                yield return new WaitForSeconds(0.8f);
            }
        }
    }
}
