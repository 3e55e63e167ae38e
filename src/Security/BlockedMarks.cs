/*
 * Draws a red cross over each player row's Steam icon and shows it only while that row's player is
 * on the blocklist. AttachAll walks the rows from PlayerRows and passes each icon to
 * BlockedMark.Attach. Attach builds a hidden overlay under the icon and records it in a static map
 * keyed by icon, so calling AttachAll again adds nothing twice. Each overlay then checks the
 * blocklist itself in LateUpdate every frame and switches its cross on or off. DestroyAll removes
 * every overlay and empties the map.
 */
using System;
using System.Collections.Generic;
using LobbyPatches.Features.Menus;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

namespace LobbyPatches.Features.Security
{
    /// <summary>
    /// The mark that tells you a player is on your blocklist. It lives on the steam icon the game
    /// already draws per player. A small red cross drawn through the icon itself is far easier
    /// to notice than text and stays attached to exactly one player.
    /// </summary>
    internal static class BlockedMarks
    {
        /// <summary>
        /// Find every player row icon and make sure it carries the cross.
        /// </summary>
        internal static void AttachAll()
        {
            foreach (PlayerRows.Row row in PlayerRows.Collect())
            {
                // Unity's object check skips rows whose icon is missing or already destroyed.
                if (row.SteamIcon)
                {
                    BlockedMark.Attach(row.SteamIcon, row.Player);
                }
            }
        }

        /// <summary>Remove every cross. Makes the overlay removable without restarting the game.</summary>
        internal static void DestroyAll()
        {
            BlockedMark.DestroyAll();
        }

        /// <summary>
        /// Sits on the overlay object under one icon and owns the cross drawn there.
        /// </summary>
        private sealed class BlockedMark : MonoBehaviour
        {
            private static readonly Color CrossColor = new Color(0.9f, 0.12f, 0.12f, 1f);

            private const float Thickness = 0.09f;

            /// <summary>
            /// Holds one mark per icon. Attach reads it to avoid duplicates, and OnDestroy and
            /// DestroyAll keep it in step.
            /// </summary>
            private static readonly Dictionary<RawImage, BlockedMark> ByIcon = new Dictionary<RawImage, BlockedMark>();

            private RawImage _icon;
            private Player _player;
            private GameObject _cross;

            internal static void Attach(RawImage icon, Player player)
            {
                // An icon that already has a mark keeps it, along with the player it was first
                // attached for.
                if (ByIcon.ContainsKey(icon))
                {
                    return;
                }

                GameObject parent = new GameObject("LobbyPatches_BlockedMark", typeof(RectTransform));
                parent.layer = icon.gameObject.layer;
                RectTransform parentRect = (RectTransform)parent.transform;
                parentRect.SetParent(icon.transform, false);
                Stretch(parentRect);

                GameObject crossObject = new GameObject("Cross", typeof(RectTransform));
                crossObject.layer = parent.layer;
                RectTransform crossRect = (RectTransform)crossObject.transform;
                crossRect.SetParent(parentRect, false);
                Stretch(crossRect);

                // The icon's shorter side is measured once here and floored at 1, so a later
                // change in the icon's size does not resize the bars.
                float size = Mathf.Max(Mathf.Min(icon.rectTransform.rect.width, icon.rectTransform.rect.height), 1f);
                AddBar(crossRect, 45f, size);
                AddBar(crossRect, -45f, size);

                // The cross starts hidden until LateUpdate finds the player on the blocklist.
                crossObject.SetActive(false);

                BlockedMark mark = parent.AddComponent<BlockedMark>();
                mark._icon = icon;
                mark._player = player;
                mark._cross = crossObject;
                ByIcon[icon] = mark;
            }

            internal static void DestroyAll()
            {
                // Iterates a copy of the values, and the check skips marks whose object Unity has
                // already destroyed.
                foreach (BlockedMark mark in new List<BlockedMark>(ByIcon.Values))
                {
                    if (mark)
                    {
                        UnityEngine.Object.Destroy(mark.gameObject);
                    }
                }

                // Destroy takes effect later in the frame, so the map is emptied here instead of
                // waiting for each OnDestroy.
                ByIcon.Clear();
            }

            private static void Stretch(RectTransform rect)
            {
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                // Full anchors with zero offsets make the rect cover its parent exactly.
                rect.offsetMin = rect.offsetMax = Vector2.zero;
            }

            private static void AddBar(RectTransform parent, float angle, float iconSize)
            {
                GameObject bar = new GameObject("Bar", typeof(RectTransform), typeof(Image));
                bar.layer = parent.gameObject.layer;
                RectTransform rect = (RectTransform)bar.transform;
                rect.SetParent(parent, false);
                rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                // Each bar is 1.2 times the size long and 0.09 times as thick. For a 40 by 32
                // icon, size is 32 and each bar is 38.4 by 2.88, centred, then turned by 45 or -45
                // degrees.
                rect.sizeDelta = new Vector2(iconSize * 1.2f, iconSize * Thickness);
                rect.anchoredPosition = Vector2.zero;
                rect.localRotation = Quaternion.Euler(0f, 0f, angle);

                Image image = bar.GetComponent<Image>();
                image.color = CrossColor;
                // The bars do not take pointer raycasts meant for the icon underneath.
                image.raycastTarget = false;
            }

            private void OnDestroy()
            {
                // The entry is removed only while it still points to this mark, so a newer mark
                // registered for the same icon stays.
                if (_icon && ByIcon.TryGetValue(_icon, out BlockedMark mark) && mark == this)
                {
                    ByIcon.Remove(_icon);
                }
            }

            private void LateUpdate()
            {
                try
                {
                    // The local player never shows the cross.
                    bool blocked = _player != null && !_player.IsLocal
                        && Blocklist.Contains(_player.UserId);
                    // SetActive is called only when the state actually changes.
                    if (_cross.activeSelf != blocked)
                    {
                        _cross.SetActive(blocked);
                    }
                }
                catch (Exception thrown)
                {
                    SecurityFeature.Instance?.ReportError("BlockedMark", thrown);
                    // Disabling the component stops further LateUpdate calls, so a failing mark
                    // reports its error once instead of every frame.
                    enabled = false;
                }
            }
        }
    }
}
