/*
 * Shows the server rules as paged native SeneaL dialogs, either read-only or as an agreement that
 * gates joining, and polls the configured server's status in the background for the join button
 * label. BeginRulesViewer reloads and paginates the rules, then OpenRulesPage opens one two-button
 * dialog per page whose callbacks page, close or accept. Page changes, notices and the join itself
 * are deferred a frame by coroutines so the pressed dialog can finish closing first. Acceptance is
 * stored in PlayerPrefs under a hashed key that the deferred join checks again.
 * UpdateServerStatusPoll schedules thread-pool queries and applies their results from a concurrent
 * queue only while generation, request id and target still match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BepInEx;
using HarmonyLib;
using TMPro;
using SeneaL.API;

namespace ValhallaMenuCompanion
{
    using System.Security.Cryptography;
    using System.Text;
    using System.Collections.Concurrent;
    using System.Linq;

public sealed partial class Plugin : BaseUnityPlugin {

    private readonly Dictionary<Component, string> originalCharacterLabels = new Dictionary<Component, string>();
    private readonly Dictionary<Button, ButtonTextCache> buttonTextCache = new Dictionary<Button, ButtonTextCache>();
    private readonly Dictionary<Component, string> renderedSlotLabels = new Dictionary<Component, string>();
    private readonly float[] stableCharacterCenters = new float[6];
    private int lastCharacterCanvasFrame = -1;
    private readonly Dictionary<MonoBehaviour, bool> suspendedLocalizations = new Dictionary<MonoBehaviour, bool>();
    private DateTime loadedTooltipUtc = DateTime.MinValue;
    private long loadedTooltipLength = -1;
    private string tooltipColorValue = "#E8C97A";
    private Dictionary<string, string> loadingCaptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private DateTime loadedCaptionsUtc = DateTime.MinValue;
    private long loadedCaptionsLength = -1;
    private readonly List<string> loadingImageFiles = new List<string>();
    private readonly Dictionary<LoadingContext, List<string>> loadingContextImages = new Dictionary<LoadingContext, List<string>> { { LoadingContext.Join, new List<string>() }, { LoadingContext.Respawn, new List<string>() }, { LoadingContext.Teleport, new List<string>() } };
    private readonly Dictionary<LoadingContext, int> loadingSequentialIndex = new Dictionary<LoadingContext, int>();
    private readonly HashSet<string> brokenLoadingImages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private List<string> customLoadingTips = new List<string>();
    private DateTime loadedTipsUtc = DateTime.MinValue;
    private long loadedTipsLength = -1;
    private readonly System.Random loadingRandom = new System.Random();
    private Color savedLoadingImageColor = Color.white;
    private DateTime loadedLoadingLogoUtc = DateTime.MinValue;
    private readonly List<Graphic> hiddenShading = new List<Graphic>();
    private readonly List<string> menuMusicFiles = new List<string>();
    private Dictionary<string, float> menuMusicStarts = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    private DateTime loadedMusicTimesUtc = DateTime.MinValue;
    private long loadedMusicTimesLength = -1;
    private int menuMusicSequentialIndex = -1;
    private readonly HashSet<string> brokenMusicFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private int rulesSizingPage = -1;
    /// <summary>
    /// Wrapped pages built by BeginRulesViewer; emptied by OnRulesDialogClosed, and every
    /// page-index check is made against its count.
    /// </summary>
    private readonly List<string> rulesPages = new List<string>();
    /// <summary>
    /// Rules source that is paginated, hashed for the agreement digest and, when rules are
    /// required, folded into the acceptance key.
    /// </summary>
    private string rulesText = string.Empty;
    private DateTime loadedRulesUtc = DateTime.MinValue;
    private long loadedRulesLength = -1;
    /// <summary>
    /// Finds the dialog's text element by content, then stretches it from its current top-left
    /// corner to a right margin and down to just above the action buttons. Width and height are
    /// measured in world space and divided by the parent's lossy scale, so the result is in the
    /// parent's local units. Returns false when no matching text is found or the area is
    /// degenerate. For TextMeshPro it also reports the height the page body needs at the new width.
    /// </summary>
    private bool TryExpandNativeRulesBody(RectTransform dialogRoot, string expectedBody, out RectTransform textRect, out float preferredTextHeight) {
        textRect = null;
        preferredTextHeight = 0f;
        if (dialogRoot == null || string.IsNullOrEmpty(expectedBody)) return false;
        string probe = expectedBody.TrimStart();
        // The probe is at most the first 35 characters after leading whitespace. For example, "
        // Be kind" gives the probe "Be kind", while a body such as "Hi" is too short to match
        // reliably and is rejected.
        if (probe.Length > 35) probe = probe.Substring(0, 35);
        if (probe.Length < 5) return false;
        TMP_Text textMP = null; Text text = null;
        // TextMeshPro components are searched first, including inactive ones; legacy Text is
        // searched only when no TextMeshPro match exists.
        foreach (TMP_Text candidate in dialogRoot.GetComponentsInChildren<TMP_Text>(true)) {
            if (candidate == null || candidate.rectTransform == null) continue;
            if ((candidate.text ?? "").IndexOf(probe, StringComparison.Ordinal) >= 0) { textMP = candidate; textRect = candidate.rectTransform; break; }
        }
        if (textRect == null) foreach (Text candidate in dialogRoot.GetComponentsInChildren<Text>(true)) {
            if (candidate == null) continue;
            if ((candidate.text ?? "").IndexOf(probe, StringComparison.Ordinal) >= 0) { text = candidate; textRect = candidate.rectTransform; break; }
        }
        if (textRect == null) return false;

        var rootCorners = new Vector3[4];
        var originalCorners = new Vector3[4];
        dialogRoot.GetWorldCorners(rootCorners);
        textRect.GetWorldCorners(originalCorners);
        var parent = textRect.parent;
        if (parent == null) return false;
        // Clamping to 0.0001 keeps the later divisions finite when a parent is scaled to zero.
        float parentScaleX = Mathf.Max(0.0001f, Mathf.Abs(parent.lossyScale.x));
        float parentScaleY = Mathf.Max(0.0001f, Mathf.Abs(parent.lossyScale.y));
        float rootWidth = Mathf.Abs(rootCorners[2].x - rootCorners[0].x);
        float rootHeight = Mathf.Abs(rootCorners[2].y - rootCorners[0].y);
        // GetWorldCorners orders corners bottom-left, top-left, top-right, bottom-right, so index
        // 2 is the top-right corner. For a dialog spanning x 0..1000, the text may reach x 955.
        float rightBoundaryX = rootCorners[2].x - rootWidth * 0.045f;
        // With a detected button row, the text stops 2.5% of the dialog height above it; otherwise
        // it stops 13% of the height above the dialog bottom.
        float actionTop = TryFindRulesActionTop(dialogRoot, out float foundActionTop)
            ? foundActionTop + rootHeight * 0.025f
            : rootCorners[0].y + rootHeight * 0.13f;
        float worldWidth = rightBoundaryX - originalCorners[0].x;
        float worldHeight = originalCorners[1].y - actionTop;
        float width = worldWidth / parentScaleX;
        float height = worldHeight / parentScaleY;
        // Fails when the text's top lies below the action area or its left edge lies past the
        // right margin, since the size would be negative or tiny.
        if (width < 1f || height < 1f) return false;

        // A content size fitter would overwrite the explicit size on its next layout pass, so both
        // axes are set to unconstrained.
        var sizeFitter = textRect.GetComponent<ContentSizeFitter>();
        if (sizeFitter != null) {
            sizeFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            sizeFitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
        }
        textRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        textRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        // Top-left anchor remains independent from the parent box height.
        var adjustedCorners = new Vector3[4];
        textRect.GetWorldCorners(adjustedCorners);
        // Resizing happens around the pivot and moves the top-left corner; shifting by the
        // difference between the old and new corner 1 restores it.
        textRect.position += originalCorners[1] - adjustedCorners[1];
        if (textMP != null) {
            // Resolve the exact wrapping width and preferred height used by the
            // same renderer for this page without rendering an image or depending
            // on character counts.
            textMP.ForceMeshUpdate();
            // Infinite height makes the preferred size report the full wrapped height of the whole
            // page at the new width.
            Vector2 preferred = textMP.GetPreferredValues(expectedBody, Mathf.Max(1f, textRect.rect.width), float.PositiveInfinity);
            // Only a finite positive height is reported; otherwise preferredTextHeight stays 0.
            if (preferred.y > 0f && !float.IsInfinity(preferred.y) && !float.IsNaN(preferred.y))
                preferredTextHeight = preferred.y;
        }
        else if (text != null) text.SetAllDirty();
        return true;
    }
    private System.Collections.IEnumerator ResizeRulesDialogNextFrame(SeneaL.API.Dialog expectedDialog, int page) {
        // The dialog may only be fully built on a later frame; retry once more if
        // the first resize attempt does not succeed.
        yield return null;
        // At most two deferred attempts are made, one and two frames after the page opened, in
        // addition to the immediate one in OpenRulesPage.
        if (!TryResizeCurrentNativeRulesDialog(expectedDialog, page, true)) {
            yield return null;
            TryResizeCurrentNativeRulesDialog(expectedDialog, page, true);
        }
    }
    /// <summary>
    /// Written by thread-pool workers and drained only by UpdateServerStatusPoll, which is why a
    /// concurrent queue is used.
    /// </summary>
    private readonly ConcurrentQueue<QueryCompletion> completedQueryResults = new ConcurrentQueue<QueryCompletion>();
    /// <summary>
    /// Volatile because a failed scheduling path may replace it. It is always swapped for a new
    /// instance rather than mutated, so FormatEnterLabel can detect changes by reference.
    /// </summary>
    private volatile QuerySnapshot serverQuerySnapshot = new QuerySnapshot("NOT CONFIGURED", 0, 0, false);
    /// <summary>
    /// Empty string means no endpoint is being polled; otherwise holds the "address:port" string
    /// that results must match.
    /// </summary>
    private volatile string lastQueryTarget = "";
    /// <summary>
    /// Unscaled time when CHECKING began, or -1 when no check is pending; drives the CHECKING
    /// timeout.
    /// </summary>
    private float checkingSinceUnscaled = -1f;
    /// <summary>
    /// Unscaled time of the last accepted ONLINE result, or -1; drives the downgrade of a stale
    /// ONLINE state to UNKNOWN.
    /// </summary>
    private float lastOnlineResponseUnscaled = -1f;
    /// <summary>
    /// Opens at most one viewer at a time. A missing dialog provider or missing rules aborts before
    /// any state changes, so an agreement-gated join never proceeds in that case.
    /// </summary>
    private void BeginRulesViewer(bool forAgreement) {
        if (!pluginEnabled.Value || rulesOpen) return;
        if (!SeneaL.API.Dialogs.HasProvider) {
            Logger.LogError("Server Rules: native SeneaL dialog provider unavailable; rules window and join cancelled.");
            return;
        }
        ReloadRules(force: true);
        if (!rulesAvailable) {
            ShowNativeNotice("SERVER RULES", "The server rules file is missing or empty. Please contact the server administrator.");
            return;
        }
        float nativeScale = Mathf.Clamp(rulesNativeDialogScale.Value, 1f, 2f);
        // Wrapping width grows with the dialog scale: scale 1.5 gives round(78) = 78 units, and
        // scale 2 gives 104.
        int wrappingUnits = Mathf.Clamp(Mathf.RoundToInt(52f * nativeScale), 52, 112);
        int requestedPageLines = Mathf.Clamp(rulesLinesPerPage.Value, 6, 16);
        // With a requested 10 lines at scale 1.5, balanced mode gives round(10 × (1 + 2.2 × 0.5))
        // = 21 lines, while plain mode gives round(15) = 15. The caps are 36 and 24 respectively.
        int pageLineLimit = rulesOptimizePageSpace.Value
            ? Mathf.Clamp(Mathf.RoundToInt(requestedPageLines * (1f + 2.2f * (nativeScale - 1f))), 6, 36)
            : Mathf.Clamp(Mathf.RoundToInt(requestedPageLines * nativeScale), 6, 24);
        rulesPages.Clear();
        rulesPages.AddRange(RulesPagination.WrapAndPaginate(rulesText, pageLineLimit, wrappingUnits, rulesOptimizePageSpace.Value));
        // Zero pages or more than 128 pages are treated as unusable, and the viewer stays closed.
        if (rulesPages.Count < 1 || rulesPages.Count > 128) {
            rulesPages.Clear();
            ShowNativeNotice("SERVER RULES", "The rules file cannot be displayed safely. Please contact an administrator.");
            Logger.LogWarning("Rules pagination produced an invalid page count. Connection not attempted.");
            return;
        }
        // Key and digest are captured when the rules are shown, so OnRulesAccepted can detect
        // changes made while the player was reading.
        displayedAgreementKey = forAgreement ? AcceptanceKey() : null;
        displayedRulesDigest = forAgreement ? HashRulesText(rulesText) : null;
        rulesOpen = true;
        pendingJoin = forAgreement;
        readOnlyRules = !forAgreement;
        rulesPageIndex = 0;
        rulesPageTransitioning = false;
        Logger.LogInfo("Opening SeneaL rules " + (forAgreement ? "agreement" : "viewer") + "; pages=" + rulesPages.Count + "; max wrapped lines/page=" + pageLineLimit + "; balanced=" + rulesOptimizePageSpace.Value + "; native provider=" + SeneaL.API.Dialogs.HasProvider);
        OpenRulesPage();
    }

    private void ShowRulesForReading() {
        if (RulesFeatureOn) BeginRulesViewer(false);
    }

    private void ShowNativeNotice(string title, string message) {
        try { SeneaL.API.Dialogs.Message(title, message, null, "CLOSE"); }
        catch (Exception e) { Logger.LogError("SeneaL notice dialog unavailable: " + e); }
    }
    /// <summary>
    /// Builds the dialog for rulesPageIndex and does nothing if the viewer is closed or the index
    /// is out of range. Any failure closes the whole viewer through the catch block.
    /// </summary>
    private void OpenRulesPage() {
        if (!rulesOpen || rulesPageIndex < 0 || rulesPageIndex >= rulesPages.Count) return;
        try {
            activeRulesDialogWasOpen = false;
            // A single page is both first and last, so it is handled separately before these flags
            // are used.
            bool first = rulesPageIndex == 0, last = rulesPageIndex == rulesPages.Count - 1;
            string title = "SERVER RULES (" + (rulesPageIndex + 1) + "/" + rulesPages.Count + ")";
            string body = rulesPages[rulesPageIndex];
            // Every page is a native two-button dialog; its callbacks close the viewer
            // on CLOSE/DECLINE or open the neighbouring page on NEXT PAGE/BACK.
            if (rulesPages.Count == 1)
                activeRulesDialog = pendingJoin ? SeneaL.API.Dialogs.Confirm(title, body, OnRulesAccepted, OnRulesDialogClosed, "AGREE & JOIN", "DECLINE")
                    : SeneaL.API.Dialogs.Message(title, body, OnRulesDialogClosed, "CLOSE");
            else if (last) {
                activeRulesDialog = pendingJoin
                    ? SeneaL.API.Dialogs.Confirm(title, body, OnRulesAccepted, PreviousRulesPage, "AGREE & JOIN", "BACK")
                    : SeneaL.API.Dialogs.Confirm(title, body, OnRulesDialogClosed, PreviousRulesPage, "CLOSE", "BACK");
            }
            else if (first)
                activeRulesDialog = SeneaL.API.Dialogs.Confirm(title, body, NextRulesPage, OnRulesDialogClosed, "NEXT PAGE", pendingJoin ? "DECLINE" : "CLOSE");
            else
                activeRulesDialog = SeneaL.API.Dialogs.Confirm(title, body, NextRulesPage, PreviousRulesPage, "NEXT PAGE", "BACK");
            // Turning a null result into an exception routes it to the catch block, which resets
            // the viewer state.
            if (activeRulesDialog == null) throw new InvalidOperationException("SeneaL API did not create a rules dialog.");
            // Resizing runs immediately and again on later frames, because the dialog's layout may
            // not exist yet.
            TryResizeCurrentNativeRulesDialog(activeRulesDialog, rulesPageIndex, false);
            StartCoroutine(ResizeRulesDialogNextFrame(activeRulesDialog, rulesPageIndex));
            Logger.LogInfo("SeneaL rules page " + (rulesPageIndex + 1) + "/" + rulesPages.Count + " opened.");
        } catch (Exception e) { OnRulesDialogClosed(); Logger.LogError("Could not open SeneaL rules page; connection cancelled: " + e); }
    }
    private void NextRulesPage() { NavigateRulesPage(1); }
    private void PreviousRulesPage() { NavigateRulesPage(-1); }
    /// <summary>
    /// direction is +1 or -1. Out-of-range targets are ignored, and the transitioning flag blocks a
    /// second press until the next page has opened.
    /// </summary>
    private void NavigateRulesPage(int direction) {
        if (!rulesOpen || rulesPageTransitioning) return;
        int next = rulesPageIndex + direction;
        if (next < 0 || next >= rulesPages.Count) return;
        rulesPageTransitioning = true;
        // The dialog owns and closes its own UI when a button is pressed.
        activeRulesDialog = null;
        ResetRulesSizingState();
        activeRulesDialogWasOpen = false;
        // The next page opens a frame later, after the pressed dialog has gone.
        StartCoroutine(OpenRulesPageAfterClose(next));
    }
    private System.Collections.IEnumerator OpenRulesPageAfterClose(int page) {
        yield return null;
        // Skips opening if the viewer was closed in the meantime or the component was destroyed or
        // disabled.
        if (!rulesOpen || this == null || !isActiveAndEnabled) yield break;
        rulesPageIndex = page;
        rulesPageTransitioning = false;
        OpenRulesPage();
    }
    /// <summary>
    /// Resets every piece of viewer state. It serves as the shared exit for close, decline, errors
    /// and the successful agreement path.
    /// </summary>
    private void OnRulesDialogClosed() {
        rulesOpen = false; pendingJoin = false; readOnlyRules = false;
        displayedAgreementKey = null;
        displayedRulesDigest = null;
        activeRulesDialog = null; ResetRulesSizingState(); activeRulesDialogWasOpen = false;
        rulesPageTransitioning = false; rulesPages.Clear(); rulesPageIndex = 0;
        Logger.LogInfo("Server Rules dialog closed without joining.");
    }
    /// <summary>
    /// Accepts only on the last page of an open agreement. The rules are reloaded, and the join is
    /// refused if the acceptance key or the rules digest differs from the values captured when the
    /// viewer opened.
    /// </summary>
    private void OnRulesAccepted() {
        if (!pluginEnabled.Value || !isActiveAndEnabled) { OnRulesDialogClosed(); return; }
        if (!rulesOpen || !pendingJoin || rulesPages.Count == 0 || rulesPageIndex != rulesPages.Count - 1) {
            Logger.LogWarning("Ignoring rules acceptance outside the final agreement page.");
            OnRulesDialogClosed();
            return;
        }
        ReloadRules(force: true);
        string agreedKey = displayedAgreementKey;
        // An empty captured key also fails here, so a viewer opened read-only can never lead to a
        // join.
        if (!rulesAvailable || string.IsNullOrEmpty(agreedKey) || !string.Equals(agreedKey, AcceptanceKey(), StringComparison.Ordinal) ||
            !string.Equals(displayedRulesDigest, HashRulesText(rulesText), StringComparison.Ordinal)) {
            Logger.LogWarning("Quick Connect: rules or server settings changed during the agreement; join cancelled.");
            OnRulesDialogClosed();
            // The notice is deferred a frame so it does not appear while the agreement dialog is
            // still closing.
            StartCoroutine(ShowRulesChangedNoticeNextFrame());
            return;
        }
        Logger.LogInfo("Quick Connect: rules AGREE callback received on final page; scheduling join.");
        // End the modal lifecycle before vanilla can present its duplicate connect dialog.
        OnRulesDialogClosed();
        // Saving immediately makes the agreement persist even if the join later fails or is
        // cancelled.
        PlayerPrefs.SetInt(agreedKey, 1); PlayerPrefs.Save();
        // Modal closure completes on the next Unity update. Join on the following frame
        // so vanilla connection UI cannot draw behind this still-open modal.
        if (!joinQueuedAfterRules) { queuedAgreementKey = agreedKey; joinQueuedAfterRules = true; StartCoroutine(JoinAfterRulesDialog()); }
    }

    private System.Collections.IEnumerator ShowRulesChangedNoticeNextFrame() {
        yield return null;
        if (this != null && !shuttingDown && isActiveAndEnabled && pluginEnabled != null && pluginEnabled.Value) {
            ShowNativeNotice("SERVER RULES CHANGED", "Server settings or rules changed while you were reading. Please press " + buttonTitle.Value + " again to review the current rules.");
        }
    }
    private System.Collections.IEnumerator JoinAfterRulesDialog() {
        yield return null;
        // The queued key is taken and the flag cleared before any checks, so a later agreement can
        // queue again even if this attempt aborts.
        string agreedKey = queuedAgreementKey;
        queuedAgreementKey = null;
        joinQueuedAfterRules = false;
        if (this == null || !isActiveAndEnabled || !pluginEnabled.Value) yield break;
        if (RulesRequired) {
            ReloadRules(force: true);
            if (!rulesAvailable) { ShowNativeNotice("SERVER RULES UNAVAILABLE", "The server rules file is missing or invalid. Connection cancelled."); yield break; }
        }
        // Host, port, rules version or required rules may have changed during the frame wait; a
        // different key means the agreement no longer applies.
        if (!string.Equals(agreedKey, AcceptanceKey(), StringComparison.Ordinal)) {
            Logger.LogWarning("Quick Connect: server settings changed after rules acceptance; deferred join cancelled.");
            ShowNativeNotice("SERVER SETTINGS CHANGED", "The server settings changed before connecting. Please press " + buttonTitle.Value + " again.");
            yield break;
        }
        BeginJoin();
    }
    private void ShowRulesForAgreement() { BeginRulesViewer(true); }
    /// <summary>
    /// Detects a rules dialog closed by means other than its buttons. A dialog counts as closed
    /// only after it has been seen open at least once, so one that is not yet shown is not mistaken
    /// for a cancel.
    /// </summary>
    private void CheckRulesModalLifetime() {
        if (!rulesOpen || rulesPageTransitioning || activeRulesDialog == null) return;
        try {
            if (activeRulesDialog.IsOpen) activeRulesDialogWasOpen = true;
            else if (activeRulesDialogWasOpen) OnRulesDialogClosed();
        } catch (Exception e) { Logger.LogWarning("SeneaL dialog state check failed: " + e.Message); OnRulesDialogClosed(); }
    }
    /// <summary>
    /// Base64 of the SHA-256 of the UTF-8 bytes; null is hashed as an empty string.
    /// </summary>
    private static string HashRulesText(string content) {
        using (var sha256 = SHA256.Create())
            return Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(content ?? string.Empty)));
    }
    /// <summary>
    /// Material such as "myserver:2456|v3" is built from the trimmed, lower-cased host, the port
    /// and the trimmed rules version. The hashed rules text is appended only when rules are
    /// required. The key is the prefix plus 64 uppercase hex digits, so changing host letter case
    /// does not reset an agreement, but changing the port, the version or the required rules does.
    /// </summary>
    private string AcceptanceKey() {
        string material = (host.Value ?? string.Empty).Trim().ToLowerInvariant() + ":" + port.Value + "|" + (rulesVersion.Value ?? string.Empty).Trim();
        if (RulesRequired) material += "|policy-sha256:" + HashRulesText(rulesText);
        using (var sha = SHA256.Create()) return "ValhallaMenu.Accept." + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(material))).Replace("-", "");
    }
    private bool Accepted() { return PlayerPrefs.GetInt(AcceptanceKey(), 0) == 1; }
    /// <summary>
    /// Returns the plain title when status is off or no snapshot exists. Otherwise it appends a
    /// coloured, smaller state tag, either on the same line or centred below the title.
    /// </summary>
    private string FormatEnterLabel() {
        if (!statusEnabled.Value) return buttonTitle.Value;
        var snapshot = serverQuerySnapshot;
        if (snapshot == null) return buttonTitle.Value;
        string title = buttonTitle.Value;
        bool showPlayers = statusShowPlayers.Value;
        bool belowTitle = statusBelowTitle.Value;
        // The cached label is reused only while the snapshot instance and all three settings are
        // unchanged.
        if (ReferenceEquals(snapshot, cachedEnterSnapshot) && cachedEnterTitle == title &&
            cachedEnterShowsPlayers == showPlayers && cachedEnterBelowTitle == belowTitle &&
            cachedEnterLabel != null) return cachedEnterLabel;
        string stateText;
        string stateColor;
        if (snapshot.State == "ONLINE") {
            stateText = "ONLINE";
            // The player count is added only for ONLINE, for example "ONLINE 5/10" when enabled
            // and known.
            if (showPlayers && snapshot.HasPlayers) stateText += " " + snapshot.Players + "/" + snapshot.Capacity;
            stateColor = "#9FC68D";
        }
        else if (snapshot.State == "CHECKING") { stateText = "CHECKING"; stateColor = "#C6BDA7"; }
        else if (snapshot.State == "NOT CONFIGURED") { stateText = "NOT CONFIGURED"; stateColor = "#AAA6A0"; }
        else { stateText = "STATUS UNKNOWN"; stateColor = "#C6BDA7"; }
        string state = "<size=55%><color=" + stateColor + ">" + stateText + "</color></size>";
        string label = belowTitle ? title + "<line-height=70%>\n<align=center>" + state + "</align></line-height>" : title + "  " + state;
        cachedEnterSnapshot = snapshot; cachedEnterTitle = title;
        cachedEnterShowsPlayers = showPlayers; cachedEnterBelowTitle = belowTitle;
        cachedEnterLabel = label;
        return label;
    }
    private void ClearCompletedQueryResults() {
        QueryCompletion ignored;
        while (completedQueryResults.TryDequeue(out ignored)) { }
    }
    /// <summary>
    /// Runs on the main thread. It resolves the query endpoint, applies queued results, ages out
    /// stale states and starts a new background query when one is due.
    /// </summary>
    private void UpdateServerStatusPoll() {
        if (shuttingDown) return;
        if (!statusEnabled.Value) {
            ClearCompletedQueryResults();
            statusEndpointCacheReady = false;
            cachedStatusTarget = null;
            // The reset happens only once after status is turned off. Bumping the generation makes
            // any query still in flight discard its result.
            if (lastQueryTarget.Length != 0) {
                lastQueryTarget = ""; serverQuerySnapshot = new QuerySnapshot("NOT CONFIGURED", 0, 0, false);
                checkingSinceUnscaled = -1f; lastOnlineResponseUnscaled = -1f;
                Interlocked.Increment(ref queryGeneration);
            }
            return;
        }
        string inputHost = host.Value ?? string.Empty;
        int gamePort = port.Value;
        int overrideValue = statusQueryPort.Value;
        // The endpoint is recomputed only when host, game port or override changes, or after the
        // cache has been invalidated.
        if (!statusEndpointCacheReady || !string.Equals(inputHost, cachedStatusHostInput, StringComparison.Ordinal) ||
            gamePort != cachedStatusGamePort || overrideValue != cachedStatusQueryPortOverride) {
            cachedStatusHostInput = inputHost;
            cachedStatusGamePort = gamePort;
            cachedStatusQueryPortOverride = overrideValue;
            // A positive override wins; otherwise the query port is the game port plus one, for
            // example 2456 gives 2457.
            cachedStatusQueryPort = overrideValue > 0 ? overrideValue : gamePort + 1;
            cachedStatusValid = ReleaseConfigValidation.TryGetServerAddress(host.Value, out cachedStatusAddress) &&
                cachedStatusQueryPort >= 1 && cachedStatusQueryPort <= 65535;
            cachedStatusTarget = cachedStatusValid ? cachedStatusAddress + ":" + cachedStatusQueryPort : null;
            statusEndpointCacheReady = true;
        }
        string address = cachedStatusAddress;
        int queryPort = cachedStatusQueryPort;
        if (!cachedStatusValid) {
            if (lastQueryTarget != "" || serverQuerySnapshot.State != "NOT CONFIGURED") {
                ClearCompletedQueryResults();
                lastQueryTarget = ""; serverQuerySnapshot = new QuerySnapshot("NOT CONFIGURED", 0, 0, false); checkingSinceUnscaled = -1f; lastOnlineResponseUnscaled = -1f; Interlocked.Increment(ref queryGeneration);
            }
            return;
        }
        string target = cachedStatusTarget;
        if (!string.Equals(target, lastQueryTarget, StringComparison.Ordinal)) {
            // A new target starts a new generation, drops queued results, shows CHECKING and sets
            // nextQueryTime to zero so a query starts on this call.
            lastQueryTarget = target; Interlocked.Increment(ref queryGeneration); ClearCompletedQueryResults();
            serverQuerySnapshot = new QuerySnapshot("CHECKING", 0, 0, false);
            checkingSinceUnscaled = Time.unscaledTime; lastOnlineResponseUnscaled = -1f;
            nextQueryTime = 0f;
        }
        QueryCompletion completed;
        while (completedQueryResults.TryDequeue(out completed)) {
            // CompareExchange with equal values is used as an atomic read. Only the most recently
            // started request for the current generation and target is accepted, so results from
            // earlier, overlapping queries are dropped.
            if (completed.Generation != Interlocked.CompareExchange(ref queryGeneration, 0, 0) ||
                completed.RequestId != lastStartedStatusRequestId ||
                !string.Equals(completed.Target, target, StringComparison.Ordinal))
                continue;
            serverQuerySnapshot = completed.Snapshot;
            checkingSinceUnscaled = -1f;
            lastOnlineResponseUnscaled = completed.Snapshot.State == "ONLINE" ? Time.unscaledTime : -1f;
        }
        // An ONLINE result expires after StatusOnlineMaxAgeSeconds without a fresh one and becomes
        // UNKNOWN.
        if (serverQuerySnapshot.State == "ONLINE" && lastOnlineResponseUnscaled >= 0f &&
            Time.unscaledTime - lastOnlineResponseUnscaled > StatusOnlineMaxAgeSeconds(statusPollSeconds.Value, statusTimeoutMs.Value)) {
            serverQuerySnapshot = new QuerySnapshot("UNKNOWN", 0, 0, false);
            lastOnlineResponseUnscaled = -1f;
        }
        // CHECKING gives up after three timeouts or 8 seconds, whichever is longer: 2000 ms gives
        // 8 s, and 5000 ms gives 15 s.
        if (serverQuerySnapshot.State == "CHECKING" && checkingSinceUnscaled >= 0f &&
            Time.unscaledTime - checkingSinceUnscaled > Math.Max(8f, statusTimeoutMs.Value / 1000f * 3f))
            serverQuerySnapshot = new QuerySnapshot("UNKNOWN", 0, 0, false);
        if (Time.unscaledTime < nextQueryTime) return;
        // No more than two workers run at once; when that limit is reached, nextQueryTime is left
        // unchanged and a retry happens on a later call.
        if (Interlocked.CompareExchange(ref queryWorkersActive, 0, 0) >= 2) return;
        // Polls are spaced at least 15 seconds apart regardless of the setting.
        nextQueryTime = Time.unscaledTime + Math.Max(15, statusPollSeconds.Value);
        int timeout = Math.Max(500, Math.Min(5000, statusTimeoutMs.Value));
        int generation = Interlocked.CompareExchange(ref queryGeneration, 0, 0);
        int requestId = ++statusRequestSequence;
        lastStartedStatusRequestId = requestId;
        Interlocked.Increment(ref queryWorkersActive);
        try {
            // The worker turns any query exception into UNKNOWN and always releases its slot in
            // the finally block. It enqueues nothing once shutdown has begun.
            bool started = ThreadPool.QueueUserWorkItem(_ => {
                try {
                    QuerySnapshot snapshot;
                    try { snapshot = SteamQuery.Query(address, queryPort, timeout); }
                    catch { snapshot = new QuerySnapshot("UNKNOWN", 0, 0, false); }
                    if (!shuttingDown) completedQueryResults.Enqueue(new QueryCompletion(generation, requestId, target, snapshot));
                }
                finally { Interlocked.Decrement(ref queryWorkersActive); }
            });
            // QueueUserWorkItem returning false means the lambda never runs, so the slot is
            // released here. UNKNOWN is shown only if no newer generation has started.
            if (!started) {
                Interlocked.Decrement(ref queryWorkersActive);
                if (!shuttingDown && generation == Interlocked.CompareExchange(ref queryGeneration, 0, 0))
                    serverQuerySnapshot = new QuerySnapshot("UNKNOWN", 0, 0, false);
            }
        } catch (Exception e) {
            Interlocked.Decrement(ref queryWorkersActive);
            if (!shuttingDown && generation == Interlocked.CompareExchange(ref queryGeneration, 0, 0))
                serverQuerySnapshot = new QuerySnapshot("UNKNOWN", 0, 0, false);
            Logger.LogWarning("Server status worker could not be scheduled: " + e.Message);
        }
    }

    /// <summary>
    /// Allows two poll intervals plus three timeouts, clamped to between 45 and 600 seconds. Poll
    /// 30 with timeout 2000 gives 60 + 6 = 66 s; poll 15 with timeout 500 gives 31.5, which is
    /// raised to 45 s.
    /// </summary>
    private static float StatusOnlineMaxAgeSeconds(int pollSeconds, int timeoutMs) {
        double poll = Math.Max(15, pollSeconds);
        double timeout = Math.Max(500, Math.Min(5000, timeoutMs)) / 1000.0;
        return (float)Math.Max(45.0, Math.Min(600.0, poll * 2.0 + timeout * 3.0));
    }
}
}
