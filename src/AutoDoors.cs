/*
 * Opens player-built doors as the local player approaches and closes them once everyone has moved
 * away. A Postfix on Door.UpdateState runs for each door on every state update and decides from
 * the door's ZDO state and player distances. Doors this feature opened are kept in a shared set,
 * and only those are ever closed automatically. A nested prefix on Game.Shutdown closes whatever
 * in that set is still open and then empties it.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimUtilsByAi.Features
{
    // A door you've built opens when you walk up to it within 2.5 m and closes again once no player is
    // within 4 m. Doors without a creator (dungeons, crypts and other generated places), locked doors and
    // doors that can't be closed are left alone.
    [HarmonyPatch(typeof(Door), "UpdateState")]
    internal static class AutoDoors
    {
        /// <summary>
        /// The gap between 2.5 m to open and 4 m to close gives slack: a player standing at 3 m
        /// neither opens a closed door nor closes an open one.
        /// </summary>
        private const float OpenRange = 2.5f;
        private const float CloseRange = 4f;

        /// <summary>
        /// Assigned in Bind; Postfix reads it, so Bind has to run before the patches do.
        /// </summary>
        private static ConfigEntry<bool> _enabled = null!;
        /// <summary>
        /// Only doors in this set are closed automatically, so a door someone opened by hand stays
        /// open.
        /// </summary>
        private static readonly HashSet<Door> Opened = new();
        private static readonly AccessTools.FieldRef<Door, ZNetView> NView =
            AccessTools.FieldRefAccess<Door, ZNetView>("m_nview");
        private static readonly Func<Door, bool> CanInteract =
            AccessTools.MethodDelegate<Func<Door, bool>>(AccessTools.Method(typeof(Door), "CanInteract"));
        /// <summary>
        /// This same Open call is also what closes a door: the closing paths call it when the ZDO
        /// state is nonzero.
        /// </summary>
        private static readonly Action<Door, Vector3> Open =
            AccessTools.MethodDelegate<Action<Door, Vector3>>(AccessTools.Method(typeof(Door), "Open"));

        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("Building", "AutoDoors", true, Plugin.Synced(
                "Doors and gates you build open by themselves when you walk up to them and close once you've "
                + "walked through. Doors in dungeons, crypts and other places the game generated are left alone."));
        }

        // On shutdown, doors this feature opened and that are still open get closed.
        [HarmonyPatch(typeof(Game), "Shutdown")]
        private static class CloseOnShutdown
        {
            private static void Prefix()
            {
                foreach (Door door in Opened)
                {
                    // A nonzero s_state means open; a destroyed or network-invalid door, or one
                    // that can't be interacted with, is skipped and just dropped by the Clear
                    // below.
                    if (door != null && NView(door).IsValid() && NView(door).GetZDO().GetInt(ZDOVars.s_state, 0) != 0 && CanInteract(door))
                    {
                        Open(door, door.transform.forward);
                    }
                }
                Opened.Clear();
            }
        }

        private static void Postfix(Door __instance)
        {
            Player? player = Player.m_localPlayer;
            ZNetView nview = NView(__instance);
            // A door whose view is no longer valid can't be read or toggled, so it is forgotten.
            if (!nview.IsValid())
            {
                Opened.Remove(__instance);
                return;
            }
            Vector3 pos = __instance.transform.position;
            bool closed = nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0;
            // For example, a live local player 4 m or more away makes the door idle; at 3.9 m it
            // is not.
            bool idle = !_enabled.Value
                || player == null || player.IsDead() || player.IsTeleporting()
                || Vector3.Distance(player.transform.position, pos) >= CloseRange;

            if (Opened.Contains(__instance))
            {
                // A door this feature opened stays open while the local player or any other living
                // player is within 4 m.
                if (!idle || OtherPlayerInRange(pos))
                {
                    return;
                }
                if (!closed && CanInteract(__instance))
                {
                    Open(__instance, __instance.transform.forward);
                }
                // The door is forgotten if it was already closed, or if it just got closed; an
                // open door that can't be interacted with stays in the set and is retried on a
                // later update.
                if (closed || CanInteract(__instance))
                {
                    Opened.Remove(__instance);
                }
                return;
            }

            // Getting past this check means idle is false, so player is non-null here.
            if (!closed || idle || Vector3.Distance(player!.transform.position, pos) > OpenRange)
            {
                return;
            }
            Piece? piece = __instance.GetComponent<Piece>();
            // A creator of 0 marks a door nobody built; doors with a key item or that can't be
            // closed are excluded as well.
            if (piece == null || piece.GetCreator() == 0L || __instance.m_keyItem != null || __instance.m_canNotBeClosed)
            {
                return;
            }
            if (!CanInteract(__instance))
            {
                return;
            }
            if (__instance.m_checkGuardStone && !PrivateArea.CheckAccess(pos, 0f, false, false))
            {
                return;
            }
            // Passes the vector from the door toward the player as the direction, unlike the
            // closing calls, which pass the door's forward vector.
            Open(__instance, player.transform.position - pos);
            // Unity's null check catches destroyed doors, so the set doesn't keep them.
            Opened.RemoveWhere(door => door == null); // destroyed doors
            Opened.Add(__instance);
        }

        private static bool OtherPlayerInRange(Vector3 doorPos)
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                // The local player is left out because the caller has already checked its
                // distance.
                if (player != Player.m_localPlayer && !player.IsDead() && Vector3.Distance(player.transform.position, doorPos) < CloseRange)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
