/*
 * Tags each player row of the active lobby page with an integrity-status marker in front of its
 * ping text, and lays a nearly invisible clickable rectangle over that marker. Refresh takes the
 * latest per-actor snapshots and reads the lobby's private row list through reflection, at most
 * every half second. It then rewrites each row's text and button geometry. HandleInput hit-tests
 * those buttons and raises StatusClicked with the row's Photon actor number. Both share the
 * _tracked map keyed by row instance ID, so HandleInput does nothing until Refresh has tracked
 * rows; Restore strips markers, destroys buttons and clears all state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ModSyncChecker
{
    public sealed class LobbyPlayerListStatusUi
    {
        /// <summary>
        /// Every marker BuildMarker can return must appear here, because StripOwnMarker only
        /// removes prefixes from this list; a marker missing here would pile up on the ping text on
        /// every refresh.
        /// </summary>
        private static readonly string[] OwnMarkers =
        {
            "[一致]",
            "[校验中]",
            "[无响应]",
            "[缺失]",
            "[额外]",
            "[版本]",
            "[内容]",
            "[不一致]",
        };
        /// <summary>
        /// Reflected handles to private game fields; each use checks for null, so a missing field
        /// turns into "no lobby", "no rows" or "no actor" instead of an exception.
        /// </summary>
        private static readonly FieldInfo LobbyMenuPageField = AccessTools.Field(typeof(MenuPageLobby), "menuPage");
        private static readonly FieldInfo MenuPageActiveField = AccessTools.Field(typeof(MenuPage), "pageActive");
        private static readonly FieldInfo LobbyInstanceField = AccessTools.Field(typeof(MenuPageLobby), "instance");
        private static readonly FieldInfo LobbyPlayerRowsField = AccessTools.Field(typeof(MenuPageLobby), "menuPlayerListedList");

        private readonly FieldInfo _playerAvatarField = AccessTools.Field(typeof(MenuPlayerListed), "playerAvatar");
        private readonly FieldInfo _pingTextField = AccessTools.Field(typeof(MenuPlayerListed), "pingText");
        /// <summary>
        /// Keyed by the row's Unity instance ID, so the same row object keeps its TrackedRow and
        /// button across rediscoveries.
        /// </summary>
        private readonly Dictionary<int, TrackedRow> _tracked = new Dictionary<int, TrackedRow>();
        /// <summary>
        /// Rebuilt from scratch on every Refresh; the last snapshot wins when one actor number
        /// appears twice.
        /// </summary>
        private readonly Dictionary<int, IntegrityWire.SnapshotPlayerData> _statusByActor =
            new Dictionary<int, IntegrityWire.SnapshotPlayerData>();

        private float _nextDiscoveryTime;
        private int _lastClickedActor;
        /// <summary>
        /// Starts well in the past so the 0.25 s repeat-click guard can never swallow the very
        /// first click.
        /// </summary>
        private float _lastClickTime = -10.0f;
        private bool _activationLogged;
        private bool _inputBackendLogged;
        private bool _firstNativeHitLogged;
        private float _nextMissLogTime;
        private MenuPageLobby _activeLobbyPage;
        private bool _isShowing;

        internal event Action<int> StatusClicked;

        /// <summary>
        /// Called repeatedly with the current snapshot list; when disabled or off the lobby it
        /// undoes everything once, tracked by _isShowing, and then returns cheaply.
        /// </summary>
        internal void Refresh(IList<IntegrityWire.SnapshotPlayerData> statuses, bool enabled)
        {
            MenuPageLobby page = ResolveLobbyPage();
            if (!enabled || !IsActiveLobbyPage(page))
            {
                if (_isShowing || _tracked.Count > 0)
                {
                    Restore();
                }
                return;
            }

            _activeLobbyPage = page;
            _isShowing = true;
            try
            {
                _statusByActor.Clear();
                if (statuses != null)
                {
                    foreach (IntegrityWire.SnapshotPlayerData status in statuses)
                    {
                        if (status != null && status.ActorNumber > 0)
                        {
                            _statusByActor[status.ActorNumber] = status;
                        }
                    }
                }

                // An empty map forces discovery on every call, so the one-second back-off set by
                // the catch below only delays rediscovery while rows are already tracked.
                if (_tracked.Count == 0 || Time.unscaledTime >= _nextDiscoveryTime)
                {
                    DiscoverRows();
                }

                foreach (TrackedRow tracked in _tracked.Values)
                {
                    RefreshRow(tracked);
                }

                if (!_activationLogged && _tracked.Count > 0)
                {
                    _activationLogged = true;
                    Plugin.Log.LogInfo(
                        "Per-player ping-local status controls active on " + _tracked.Count + " row(s).");
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Lobby row status refresh failed safely: " + exception);
                // After a failure, push discovery back a second so a persistent fault is not
                // retried and logged on every call.
                _nextDiscoveryTime = Time.unscaledTime + 1.0f;
            }
        }

        /// <summary>
        /// The order matters: UpdatePointerTarget latches IsPointerOver, which HandlePointerClick
        /// reads in the same call.
        /// </summary>
        internal void HandleInput()
        {
            try
            {
                UpdatePointerTarget();
                HandlePointerClick();
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Lobby row status input failed safely: " + exception);
            }
        }

        /// <summary>
        /// Called by Refresh when the lobby is hidden or the feature is off; the log flags are
        /// reset too, so the next showing logs activation and first hover again.
        /// </summary>
        internal void Restore()
        {
            foreach (TrackedRow tracked in _tracked.Values)
            {
                if (tracked != null && tracked.PingText != null)
                {
                    // Only the ping text loses its marker; the rest of the row text is left as the
                    // game wrote it.
                    tracked.PingText.text = StripOwnMarker(tracked.PingText.text);
                }
                DestroyStatusButton(tracked);
            }

            _tracked.Clear();
            _statusByActor.Clear();
            _nextDiscoveryTime = 0.0f;
            _activationLogged = false;
            _inputBackendLogged = false;
            _firstNativeHitLogged = false;
            _nextMissLogTime = 0.0f;
            _isShowing = false;
        }

        /// <summary>
        /// Rows pass only if they are active, belong to this exact lobby page instance, have a ping
        /// text, and resolve to an actor number above zero; all others are skipped and later
        /// treated as stale.
        /// </summary>
        private void DiscoverRows()
        {
            // Set first, so an exception thrown later in this method still spaces out the next
            // attempt.
            _nextDiscoveryTime = Time.unscaledTime + 0.5f;
            HashSet<int> seen = new HashSet<int>();
            IList<MenuPlayerListed> rows = null;
            if (_activeLobbyPage != null && LobbyPlayerRowsField != null)
            {
                rows = LobbyPlayerRowsField.GetValue(_activeLobbyPage) as IList<MenuPlayerListed>;
            }

            if (rows != null)
            {
                foreach (MenuPlayerListed row in rows)
                {
                    if (row == null || _pingTextField == null || !row.gameObject.activeInHierarchy ||
                        row.GetComponentInParent<MenuPageLobby>() != _activeLobbyPage)
                    {
                        continue;
                    }

                    int actorNumber = ResolveActorNumber(row);
                    TextMeshProUGUI pingText = _pingTextField.GetValue(row) as TextMeshProUGUI;
                    if (actorNumber <= 0 || pingText == null)
                    {
                        continue;
                    }

                    int id = row.GetInstanceID();
                    seen.Add(id);
                    TrackedRow tracked;
                    if (!_tracked.TryGetValue(id, out tracked))
                    {
                        tracked = new TrackedRow();
                        _tracked.Add(id, tracked);
                    }

                    tracked.Row = row;
                    tracked.PingText = pingText;
                    tracked.ActorNumber = actorNumber;
                }
            }

            // Collected first and removed afterwards, because removing from a Dictionary while
            // enumerating it throws.
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, TrackedRow> pair in _tracked)
            {
                // Unity's overloaded null check also catches rows or texts that were destroyed
                // since the last pass.
                if (!seen.Contains(pair.Key) || pair.Value == null ||
                    pair.Value.Row == null || pair.Value.PingText == null)
                {
                    stale.Add(pair.Key);
                }
            }
            foreach (int id in stale)
            {
                TrackedRow tracked;
                if (_tracked.TryGetValue(id, out tracked))
                {
                    DestroyStatusButton(tracked);
                }
                _tracked.Remove(id);
            }
        }

        /// <summary>
        /// Prefers the static instance and caches it; when the static is null, the last cached page
        /// is returned, and IsActiveLobbyPage then rejects it if it is destroyed or inactive.
        /// </summary>
        private MenuPageLobby ResolveLobbyPage()
        {
            MenuPageLobby singleton = LobbyInstanceField != null
                ? LobbyInstanceField.GetValue(null) as MenuPageLobby
                : null;
            if (singleton != null)
            {
                _activeLobbyPage = singleton;
                return singleton;
            }
            return _activeLobbyPage;
        }

        /// <summary>
        /// Reads the page flag through the lobby's menuPage field, or the MenuPage component on the
        /// same object when that field could not be reflected; if the flag field itself is missing,
        /// the page counts as inactive.
        /// </summary>
        private static bool IsActiveLobbyPage(MenuPageLobby page)
        {
            if (page == null || !page.gameObject.activeInHierarchy)
            {
                return false;
            }
            MenuPage menuPage = LobbyMenuPageField != null
                ? LobbyMenuPageField.GetValue(page) as MenuPage
                : page.GetComponent<MenuPage>();
            return menuPage != null && MenuPageActiveField != null &&
                   (bool)MenuPageActiveField.GetValue(menuPage);
        }

        private void RefreshRow(TrackedRow tracked)
        {
            if (tracked == null || tracked.Row == null || tracked.PingText == null ||
                tracked.ActorNumber <= 0)
            {
                return;
            }

            IntegrityWire.SnapshotPlayerData status;
            // Actors with no snapshot yet get the same pending marker that BuildMarker returns for
            // a Pending state.
            string marker = _statusByActor.TryGetValue(tracked.ActorNumber, out status)
                ? BuildMarker(status) : "[校验中]";
            // Strips the previous marker first, so a state change replaces the prefix instead of
            // stacking a second one; e.g. "[版本] 45" becomes "[一致] 45".
            string cleanText = StripOwnMarker(tracked.PingText.text);
            string desiredText = marker + " " + cleanText;
            // Only writes when the text differs, which avoids dirtying the TMP mesh every frame.
            if (!string.Equals(desiredText, tracked.PingText.text, StringComparison.Ordinal))
            {
                tracked.PingText.text = desiredText;
            }

            EnsureStatusButton(tracked);
            PositionStatusButton(tracked, marker);
        }

        /// <summary>
        /// Keeps an existing button while it still hangs under the same ping-text rect; if the
        /// row's text rect changed, the old button is destroyed and a new one is parented to the
        /// current rect.
        /// </summary>
        private void EnsureStatusButton(TrackedRow tracked)
        {
            RectTransform textRect = tracked.PingText.rectTransform;
            if (textRect == null)
            {
                return;
            }

            if (tracked.ButtonObject != null && tracked.ButtonParent == textRect)
            {
                return;
            }

            DestroyStatusButton(tracked);

            GameObject buttonObject = new GameObject(
                "ModSyncChecker Status Player " + tracked.ActorNumber,
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            buttonObject.transform.SetParent(textRect, false);
            // Last sibling so it renders above the text it covers.
            buttonObject.transform.SetAsLastSibling();

            Image hoverImage = buttonObject.GetComponent<Image>();
            // Alpha 0.001 keeps the image practically invisible while still drawn, and
            // raycastTarget keeps it a pointer target.
            hoverImage.color = new Color(0.0f, 0.0f, 0.0f, 0.001f);
            hoverImage.raycastTarget = true;

            tracked.ButtonObject = buttonObject;
            tracked.ButtonRect = buttonObject.GetComponent<RectTransform>();
            tracked.HoverImage = hoverImage;
            tracked.ButtonParent = textRect;
            Plugin.Log.LogInfo(
                "Ping-local status control added to player row: actor=" +
                tracked.ActorNumber + ", row=" + tracked.Row.name + ".");
        }

        private static void PositionStatusButton(TrackedRow tracked, string marker)
        {
            RectTransform textRect = tracked.PingText.rectTransform;
            RectTransform rect = tracked.ButtonRect;
            if (textRect == null || rect == null)
            {
                return;
            }

            // Always rebuild text info: TMP caches textInfo.characterInfo, so TryGetMarkerLocalBounds
            // can still return last frame's marker span until ForceMeshUpdate runs. When text width or
            // mesh changes the marker then drifts off the hit target until the next repaint.
            tracked.PingText.ForceMeshUpdate(false, false);
            Rect markerBounds;
            // Fallback when glyph data is unavailable: take the text's bottom-left and the
            // marker's preferred width. A 12-unit preferred width becomes 18, and the height is
            // never below 14.
            if (!TryGetMarkerLocalBounds(tracked.PingText, marker.Length, out markerBounds))
            {
                Bounds fallbackBounds = tracked.PingText.textBounds;
                Vector2 fallbackSize = tracked.PingText.GetPreferredValues(marker);
                markerBounds = new Rect(
                    fallbackBounds.min.x,
                    fallbackBounds.min.y,
                    Mathf.Max(18.0f, fallbackSize.x),
                    Mathf.Max(14.0f, fallbackBounds.size.y));
            }

            // Text-local glyph span must be supplied in button *parent* space, not the child's default
            // center anchoring. Update both anchors to the parent's pivot, then use button pivot zero:
            // anchor point becomes the marker glyph origin, pivot must stay independent at bottom-left.
            rect.anchorMin = textRect.pivot;
            rect.anchorMax = textRect.pivot;
            rect.pivot = Vector2.zero;
            // A 3-unit pad on each side. E.g. glyph bounds xMin -40, yMin -8, width 30, height 12
            // give position (-43, -11) and size (36, 18); the height 18 already exceeds the
            // minimum of 16.
            rect.anchoredPosition = new Vector2(markerBounds.xMin - 3.0f, markerBounds.yMin - 3.0f);
            rect.sizeDelta = new Vector2(
                Mathf.Max(18.0f, markerBounds.width + 6.0f),
                Mathf.Max(16.0f, markerBounds.height + 6.0f));
            // The button follows the visibility of the row and ping text, so hidden rows leave no
            // clickable area.
            tracked.ButtonObject.SetActive(
                tracked.Row.gameObject.activeInHierarchy && tracked.PingText.gameObject.activeInHierarchy);
            tracked.ButtonObject.transform.SetAsLastSibling();
            // Logs the geometry once per button; DestroyStatusButton clears the flag, so a rebuilt
            // button logs again.
            if (!tracked.LayoutLogged)
            {
                tracked.LayoutLogged = true;
                Plugin.Log.LogInfo(
                    string.Format(
                        "Ping-local status positioned: actor={0}, button={1:F1},{2:F1},{3:F1}x{4:F1}, glyph={5:F1},{6:F1},{7:F1}x{8:F1}.",
                        tracked.ActorNumber,
                        rect.anchoredPosition.x,
                        rect.anchoredPosition.y,
                        rect.sizeDelta.x,
                        rect.sizeDelta.y,
                        markerBounds.x,
                        markerBounds.y,
                        markerBounds.width,
                        markerBounds.height));
            }
        }

        /// <summary>
        /// Takes the first markerLength characters as the marker glyphs; this holds because
        /// RefreshRow always puts the marker at the start of the text. The result is in the text
        /// rect's local space.
        /// </summary>
        private static bool TryGetMarkerLocalBounds(
            TextMeshProUGUI text,
            int markerLength,
            out Rect result)
        {
            result = default(Rect);
            TMP_TextInfo textInfo = text.textInfo;
            // Fails when the laid-out text has fewer characters than the marker, for example
            // before the new text has been meshed.
            if (textInfo == null || textInfo.characterInfo == null ||
                textInfo.characterCount < markerLength)
            {
                return false;
            }

            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            int count = Math.Min(markerLength, textInfo.characterCount);
            for (int index = 0; index < count; index++)
            {
                TMP_CharacterInfo character = textInfo.characterInfo[index];
                minX = Mathf.Min(minX, character.bottomLeft.x, character.topLeft.x);
                maxX = Mathf.Max(maxX, character.bottomRight.x, character.topRight.x);
                minY = Mathf.Min(minY, character.bottomLeft.y, character.bottomRight.y);
                maxY = Mathf.Max(maxY, character.topLeft.y, character.topRight.y);
            }
            // Zero-width or zero-height spans, such as spaces only or glyphs that are not laid
            // out, are rejected so the caller uses its fallback size.
            if (minX >= maxX || minY >= maxY ||
                minX == float.MaxValue || minY == float.MaxValue)
            {
                return false;
            }

            result = Rect.MinMaxRect(minX, minY, maxX, maxY);
            return true;
        }

        private void UpdatePointerTarget()
        {
            // Mirror native UIHover: clear hover state from the previous target,
            // hit-test the glyph rect, latch the click target on hover.
            foreach (TrackedRow tracked in _tracked.Values)
            {
                if (tracked == null)
                {
                    continue;
                }
                tracked.IsPointerOver = false;
                if (tracked.HoverImage != null)
                {
                    tracked.HoverImage.color = new Color(0.0f, 0.0f, 0.0f, 0.001f);
                }
            }

            // Acts only as a gate: the method returns unless at least one row has an active
            // button. The row found here is not used further.
            TrackedRow activeRow = null;
            foreach (TrackedRow tracked in _tracked.Values)
            {
                if (tracked == null || tracked.ButtonObject == null || tracked.HoverImage == null ||
                    !tracked.ButtonObject.activeInHierarchy)
                {
                    continue;
                }
                activeRow = tracked;
                break;
            }
            if (activeRow == null)
            {
                return;
            }

            if (!_inputBackendLogged)
            {
                _inputBackendLogged = true;
                Plugin.Log.LogInfo(
                    "Status input backend: native R.E.P.O. SemiFunc.UIMouseHover with zero-pivot glyph targets.");
            }

            TrackedRow hoverTarget = null;
            // The first row whose button is under the pointer wins; only one row is highlighted at
            // a time.
            foreach (TrackedRow tracked in _tracked.Values)
            {
                if (tracked == null || tracked.ButtonRect == null || tracked.ButtonObject == null ||
                    !tracked.ButtonObject.activeInHierarchy)
                {
                    continue;
                }
                // The row's own parent MenuPage is passed to the game's hover test.
                MenuPage page = tracked.Row != null ? tracked.Row.GetComponentInParent<MenuPage>() : null;
                if (SemiFunc.UIMouseHover(page, tracked.ButtonRect))
                {
                    hoverTarget = tracked;
                    break;
                }
            }
            if (hoverTarget == null || hoverTarget.HoverImage == null)
            {
                return;
            }

            hoverTarget.IsPointerOver = true;
            // A translucent blue highlight replaces the near-transparent fill for the hovered row
            // only; the first loop above resets it every call.
            hoverTarget.HoverImage.color = new Color(0.12f, 0.35f, 0.78f, 0.48f);
            if (!_firstNativeHitLogged)
            {
                _firstNativeHitLogged = true;
                Plugin.Log.LogInfo(
                    "Native status hover hit: actor=" + hoverTarget.ActorNumber +
                    ", mouseUI=" + DescribeMouseUi() +
                    ", bounds=" + DescribeNativeBounds(hoverTarget.ButtonRect) + ".");
            }
        }

        /// <summary>
        /// Fires only on the frame the left button goes down, and only for a row latched as hovered
        /// earlier in this HandleInput call.
        /// </summary>
        private void HandlePointerClick()
        {
            if (!Input.GetMouseButtonDown(0))
            {
                return;
            }

            foreach (TrackedRow tracked in _tracked.Values)
            {
                if (tracked != null && tracked.IsPointerOver)
                {
                    RaiseStatusClicked(tracked.ActorNumber, "native R.E.P.O. UIMouseHover");
                    return;
                }
            }

            // Misses are logged at most once per second, with every visible button's screen
            // bounds, to diagnose hit-test drift.
            if (Time.unscaledTime >= _nextMissLogTime)
            {
                _nextMissLogTime = Time.unscaledTime + 1.0f;
                List<string> bounds = new List<string>();
                foreach (TrackedRow tracked in _tracked.Values)
                {
                    if (tracked != null && tracked.ButtonRect != null && tracked.ButtonRect.gameObject.activeInHierarchy)
                    {
                        bounds.Add(tracked.ActorNumber + "=" + DescribeNativeBounds(tracked.ButtonRect));
                    }
                }
                Plugin.Log.LogInfo("Native status click missed: mouseUI=" + DescribeMouseUi() + "; bounds: " +
                    string.Join("; ", bounds.ToArray()) + ".");
            }
        }

        private static string DescribeMouseUi()
        {
            Vector2 mouse = SemiFunc.UIMousePosToUIPos();
            return string.Format("{0:F1},{1:F1}", mouse.x, mouse.y);
        }

        /// <summary>
        /// Builds a diagnostic screen rectangle by adding the rect's local min/max offsets to its
        /// on-screen position as the game reports it.
        /// </summary>
        private static string DescribeNativeBounds(RectTransform rectTransform)
        {
            if (rectTransform == null)
            {
                return "none";
            }
            Vector2 position = SemiFunc.UIGetRectTransformPositionOnScreen(rectTransform, false);
            Rect rect = rectTransform.rect;
            return string.Format(
                "{0:F1},{1:F1}-{2:F1},{3:F1}; pivot={4:F1},{5:F1}",
                position.x + rect.xMin,
                position.y + rect.yMin,
                position.x + rect.xMax,
                position.y + rect.yMax,
                rectTransform.pivot.x,
                rectTransform.pivot.y);
        }

        /// <summary>
        /// Follows the row's reflected playerAvatar component to its PhotonView owner; 0 means
        /// unresolved, and callers skip such rows.
        /// </summary>
        private int ResolveActorNumber(MenuPlayerListed row)
        {
            if (_playerAvatarField == null)
            {
                return 0;
            }
            Component avatarObject = _playerAvatarField.GetValue(row) as Component;
            if (avatarObject == null)
            {
                return 0;
            }
            Photon.Pun.PhotonView photonView = avatarObject.GetComponent<Photon.Pun.PhotonView>();
            return photonView != null && photonView.Owner != null
                ? photonView.Owner.ActorNumber
                : 0;
        }

        /// <summary>
        /// Drops repeats of the same actor within 0.25 s. E.g. clicks at 10.00 s and 10.20 s on
        /// actor 3 raise once, but a click on actor 4 at 10.20 s still raises.
        /// </summary>
        private void RaiseStatusClicked(int actorNumber, string source)
        {
            if (actorNumber <= 0)
            {
                return;
            }
            if (_lastClickedActor == actorNumber && Time.unscaledTime - _lastClickTime < 0.25f)
            {
                return;
            }
            _lastClickedActor = actorNumber;
            _lastClickTime = Time.unscaledTime;
            Plugin.Log.LogInfo("Lobby row status clicked for Player " + actorNumber + " through " + source + ".");

            // Copied to a local before the null check so an unsubscribe between the check and the
            // call cannot leave a null delegate.
            Action<int> handler = StatusClicked;
            if (handler != null)
            {
                handler(actorNumber);
            }
        }

        /// <summary>
        /// Unity destroys the object at the end of the frame; the references are cleared right away
        /// so later checks treat the row as having no button.
        /// </summary>
        private static void DestroyStatusButton(TrackedRow tracked)
        {
            if (tracked == null)
            {
                return;
            }
            if (tracked.ButtonObject != null)
            {
                UnityEngine.Object.Destroy(tracked.ButtonObject);
            }
            tracked.ButtonObject = null;
            tracked.ButtonRect = null;
            tracked.HoverImage = null;
            tracked.ButtonParent = null;
            tracked.IsPointerOver = false;
            tracked.LayoutLogged = false;
        }

        /// <summary>
        /// Per-row state shared by discovery, refresh and input handling; ButtonParent records
        /// which text rect the button was built under.
        /// </summary>
        private sealed class TrackedRow
        {
            public MenuPlayerListed Row;
            public TextMeshProUGUI PingText;
            public int ActorNumber;
            public GameObject ButtonObject;
            public RectTransform ButtonRect;
            public Image HoverImage;
            public Transform ButtonParent;
            public bool IsPointerOver;
            public bool LayoutLogged;
        }

        /// <summary>
        /// Removes at most one leading marker plus its following space. E.g. "[一致] 45" with a
        /// marker of 4 characters yields Substring(5) = "45", and a text equal to a bare marker
        /// becomes empty; null turns into an empty string.
        /// </summary>
        private static string StripOwnMarker(string value)
        {
            string text = value ?? string.Empty;
            foreach (string marker in OwnMarkers)
            {
                if (text.StartsWith(marker + " ", StringComparison.Ordinal))
                {
                    return text.Substring(marker.Length + 1);
                }
                if (string.Equals(text, marker, StringComparison.Ordinal))
                {
                    return string.Empty;
                }
            }
            return text;
        }

        /// <summary>
        /// Null gives the pending marker, and any state not listed falls to the generic last
        /// marker, so every result is in OwnMarkers.
        /// </summary>
        private static string BuildMarker(IntegrityWire.SnapshotPlayerData status)
        {
            if (status == null)
            {
                return "[校验中]";
            }
            switch (status.State)
            {
                case PlayerIntegrityState.Match:
                    return "[一致]";
                case PlayerIntegrityState.Pending:
                    return "[校验中]";
                case PlayerIntegrityState.Unavailable:
                    return "[无响应]";
                case PlayerIntegrityState.Missing:
                    return "[缺失]";
                case PlayerIntegrityState.Extra:
                    return "[额外]";
                case PlayerIntegrityState.VersionMismatch:
                    return "[版本]";
                case PlayerIntegrityState.ContentMismatch:
                    return "[内容]";
                default:
                    return "[不一致]";
            }
        }
    }
}
