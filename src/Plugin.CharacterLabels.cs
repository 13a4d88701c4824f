/*
 * Rewrites the captions on the character-select screen's six stacked menu rows. The slot scan
 * collects active TMP and legacy UI texts whose caption matches a known menu word or the
 * configured title. It groups them into horizontal bands by height, picks six rows, and maps each
 * text component to a role; ApplyMappedCharacterLabels then writes those roles back on each call.
 * Rescans come from a canvas pre-render hook bound through reflection, limited to one per frame.
 * AfterCharacterSelectionShown resets the cached state and timers so the next scans run at once.
 * Other helpers capture and restore original captions and set button labels through a per-button
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ValhallaMenuCompanion
    {
        public sealed partial class Plugin : BaseUnityPlugin
        {
            /// <summary>
            /// Reapplies the current map first, so captions stay rewritten even when the scan below
            /// is throttled away. A full rescan replaces the map only when all six rows are found,
            /// so an incomplete scan never wipes labels that are already working.
            /// </summary>
            private void PatchVisibleCharacterSlots(bool forceRescan = false)
            {
                ApplyMappedCharacterLabels();
                // The stored row centres are world-space heights, so a resolution change makes
                // them stale; this drops them and forces discovery to run again.
                if (stableScreenWidth != Screen.width || stableScreenHeight != Screen.height)
                {
                    stableScreenWidth=Screen.width; stableScreenHeight=Screen.height; hasStableCharacterCenters=false; forceRescan=true;
                }
                // The scan is skipped only when nothing forces it, no refresh is pending, the map
                // already holds at least six components, and the probe time has not arrived.
                if (!forceRescan && !characterRefreshPending && renderedSlotLabels.Count >= 6 && Time.unscaledTime < nextSlotLabelProbe) return;
                // While a refresh is pending, probes may repeat after 0.015 s; otherwise they come
                // at most once a second. For example, at unscaledTime 10 with nothing pending, the
                // next probe is allowed at 11.
                nextSlotLabelProbe = Time.unscaledTime + (characterRefreshPending ? 0.015f : 1.0f);

                // Each tuple holds the text component, its world y and its trimmed caption.
                var texts = new List<Tuple<Component,float,string>>();
                foreach (var t in UnityEngine.Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    if (t != null && t.gameObject.activeInHierarchy && IsCharacterProbeText(t.text))
                        texts.Add(Tuple.Create<Component,float,string>(t, t.transform.position.y, (t.text ?? "").Trim()));
                foreach (var t in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    if (t != null && t.gameObject.activeInHierarchy && IsCharacterProbeText(t.text))
                        texts.Add(Tuple.Create<Component,float,string>(t, t.transform.position.y, (t.text ?? "").Trim()));
                // Sorted by descending y, so texts run from the top of the screen downward.
                texts.Sort((a,b) => b.Item2.CompareTo(a.Item2));

                // A band's height is that of its first, topmost item, and a new band starts only
                // when an item is more than 13 units below it. Example: 500, 490 and 480 give
                // bands {500, 490} and {480}, because 480 is 20 from 500.
                var bands = new List<List<Tuple<Component,float,string>>>();
                foreach (var item in texts)
                {
                    if (bands.Count == 0 || Mathf.Abs(bands[bands.Count-1][0].Item2-item.Item2)>13f)
                        bands.Add(new List<Tuple<Component,float,string>>());
                    bands[bands.Count-1].Add(item);
                }

                var selected = new List<int>();
                // The fast path matches each of the six stored centres, in row order, to the
                // nearest unused band within 24 units. If any row finds no band, the whole
                // selection is dropped and discovery runs instead.
                if (hasStableCharacterCenters)
                {
                    var used = new HashSet<int>();
                    for (int i=0;i<6;i++)
                    {
                        int pick=-1; float best=24f;
                        for (int j=0;j<bands.Count;j++) if (!used.Contains(j))
                        {
                            float d=Mathf.Abs(bands[j][0].Item2-stableCharacterCenters[i]);
                            if (d<best){pick=j;best=d;}
                        }
                        if (pick<0){selected.Clear();break;}
                        used.Add(pick); selected.Add(pick);
                    }
                }
                // Discovery needs at least six bands. The first band holding START or the
                // configured title wins, provided each of the next five gaps lies between 18 and
                // 120 units. For example, heights 400, 360, 320, 280, 240 and 200 give gaps of 40
                // and pass.
                if (selected.Count != 6)
                {
                    selected.Clear();
                    // Discovery: find START and use the contiguous stack below it.
                    for (int i=0;i+6<=bands.Count;i++)
                    {
                        bool hasStart=false;
                        // The configured title is compared after trimming; a null title compares
                        // as an empty string.
                        foreach (var item in bands[i]) { var caption=NormalizeCharacterProbeCaption(item.Item3); if(caption.Equals("START",StringComparison.OrdinalIgnoreCase)||caption.Equals((buttonTitle.Value??string.Empty).Trim(),StringComparison.OrdinalIgnoreCase)){hasStart=true;break;} }
                        if (!hasStart) continue;
                        bool good=true;
                        for (int k=1;k<6;k++){float gap=bands[i+k-1][0].Item2-bands[i+k][0].Item2;if(gap<18f||gap>120f){good=false;break;}}
                        if (!good) continue;
                        for (int k=0;k<6;k++) selected.Add(i+k);
                        break;
                    }
                }
                if (selected.Count == 6)
                {
                    // The roles follow the rows from top to bottom. The first row gets
                    // EnterRowIdentity, which ApplyMappedCharacterLabels swaps for
                    // FormatEnterLabel's current text.
                    string[] roles={EnterRowIdentity,"PLAY LOCAL","NEW","REMOVE","MANAGE SAVES","BACK"};
                    var newMap=new Dictionary<Component,string>();
                    for (int i=0;i<6;i++)
                    {
                        // These heights become the centres that the fast path matches on the next
                        // call.
                        float y=bands[selected[i]][0].Item2;
                        stableCharacterCenters[i]=y;
                        foreach (var item in bands[selected[i]]) newMap[item.Item1]=roles[i];
                    }
                    hasStableCharacterCenters=true;
                    // The map is rebuilt in full, so components from an earlier layout that no
                    // longer sit in a selected band lose their role.
                    renderedSlotLabels.Clear();
                    foreach (var kv in newMap) renderedSlotLabels[kv.Key]=kv.Value;
                    ApplyMappedCharacterLabels();
                    characterRefreshPending=false; characterRefreshTries=0;
                }
                else if (characterRefreshPending)
                {
                    // After 20 failed rescans while pending, retries stop and the existing map
                    // keeps being applied.
                    if (++characterRefreshTries >= 20)
                    {
                        // Keep the last complete rendered map instead of recycling
                        // logical controls onto the wrong rows/slots.
                        characterRefreshPending=false;
                        Logger.LogWarning("CHAR refresh: couldn't confirm all six slots; last known labels retained.");
                    }
                }

                // Diagnostics log at most three times until slotProbeCount is reset, which happens
                // when the character screen is shown again.
                if (verboseDiagnostics.Value && slotProbeCount < 3)
                { slotProbeCount++; Logger.LogInfo("CHAR refresh #" + slotProbeCount + ": bands=" + bands.Count + ", slots=" + selected.Count + ", stable=" + hasStableCharacterCenters + ", map=" + renderedSlotLabels.Count); }
            }
            /// <summary>
            /// Keys of destroyed components compare equal to null through Unity's overloaded ==, so
            /// they are skipped. Text is assigned only when it differs, and components that are
            /// neither TMP nor legacy Text are ignored.
            /// </summary>
            private void ApplyMappedCharacterLabels()
            {
                foreach (var kv in renderedSlotLabels)
                {
                    if (kv.Key == null || !kv.Key.gameObject.activeInHierarchy) continue;
                    var tmp = kv.Key as TMPro.TMP_Text;
                    if (tmp != null) { var desired=kv.Value==EnterRowIdentity?FormatEnterLabel():kv.Value; if(tmp.text!=desired) tmp.text=desired; }
                    else
                    { var legacy=kv.Key as Text; if(legacy!=null){var desired=kv.Value==EnterRowIdentity?FormatEnterLabel():kv.Value;if(legacy.text!=desired)legacy.text=desired;} }
                }
            }
            /// <summary>
            /// Looks up the Canvas type by assembly-qualified name first, then by scanning every
            /// loaded assembly. Any failure leaves the hook unattached and is logged as a warning
            /// rather than thrown.
            /// </summary>
            private void TrySubscribeBeforeCanvasRender()
            {
                try
                {
                    // Resolve the Canvas type lazily so no additional Unity
                    // assemblies need to be referenced.
                    var canvasType=Type.GetType("UnityEngine.Canvas, UnityEngine.UIModule",false);
                    if (canvasType==null)
                    {
                        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                        {
                            canvasType=a.GetType("UnityEngine.Canvas",false);
                            if (canvasType!=null) break;
                        }
                    }
                    if (canvasType==null)
                    {
                        Logger.LogWarning("Canvas pre-render hook unavailable: UnityEngine.Canvas type not found. The normal character refresh remains available.");
                        return;
                    }
                    // willRenderCanvases is a public static event, so the lookup must ask for
                    // static members.
                    var eventInfo=canvasType.GetEvent("willRenderCanvases",BindingFlags.Public|BindingFlags.Static);
                    var method=GetType().GetMethod("BeforeCharacterCanvasRender",BindingFlags.NonPublic|BindingFlags.Instance);
                    if (eventInfo==null || method==null)
                    {
                        Logger.LogWarning("Canvas pre-render hook unavailable: event or callback not found.");
                        return;
                    }
                    // With throwOnBindFailure set to false, a callback whose signature does not
                    // fit the event's delegate type returns null instead of throwing.
                    var handler=Delegate.CreateDelegate(eventInfo.EventHandlerType,this,method,false);
                    if (handler==null)
                    {
                        Logger.LogWarning("Canvas pre-render hook unavailable: callback signature mismatch.");
                        return;
                    }
                    // The event is static, so the handler is added with a null target instance.
                    eventInfo.AddEventHandler(null,handler);
                    // The event and handler are kept only after the subscription succeeds; the
                    // catch block clears both.
                    canvasRenderEvent=eventInfo; canvasRenderHandler=handler;
                    Logger.LogInfo("Canvas pre-render hook attached without an additional Unity DLL reference.");
                }
                catch (Exception ex)
                {
                    canvasRenderEvent=null; canvasRenderHandler=null;
                    Logger.LogWarning("Canvas pre-render hook unavailable; fallback refresh remains active: "+ex.Message);
                }
            }

            /// <summary>
            /// Runs before canvases render. It does nothing unless the plugin is enabled, slot
            /// actions are mapped, the menu is showing and the character-select screen is active.
            /// </summary>
            private void BeforeCharacterCanvasRender()
            {
                if (!pluginEnabled.Value || !nativeSlotActionsMapped || !OnMenu()) return;
                var fejd=FejdStartup.instance;
                if (fejd==null||fejd.m_characterSelectScreen==null||!fejd.m_characterSelectScreen.activeInHierarchy) return;
                // Recording the frame number limits the slot scan to one call per frame, however
                // many times the event fires in it.
                if (lastCharacterCanvasFrame==Time.frameCount) return;
                lastCharacterCanvasFrame=Time.frameCount;
                PatchVisibleCharacterSlots();
            }

            /// <summary>
            /// Keeps one active TMP text and one legacy text that read START and relabels them with
            /// FormatEnterLabel. A cached reference is replaced only once it is null or inactive.
            /// </summary>
            private void PatchVisibleCharacterStart()
            {
                string newLabel=FormatEnterLabel();
                // Touch only cached objects on every call; the full scan below
                // runs at a throttled interval.
                if (activeVisibleStart!=null && activeVisibleStart.gameObject.activeInHierarchy && activeVisibleStart.text!=newLabel) activeVisibleStart.text=newLabel;
                if (activeLegacyStart!=null && activeLegacyStart.gameObject.activeInHierarchy && activeLegacyStart.text!=newLabel) activeLegacyStart.text=newLabel;
                // The full scene scan runs at most every 0.35 s; between scans only the cached
                // references above are touched.
                if (Time.unscaledTime < nextVisibleLabelProbe) return;
                nextVisibleLabelProbe = Time.unscaledTime + 0.35f;
                bool diagnose=verboseDiagnostics.Value && visibleLabelProbeCount<3;
                int startCount=0;
                var entries=new List<string>();
                foreach (var t in UnityEngine.Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    if (t==null || !t.gameObject.activeInHierarchy) continue;
                    string content=(t.text??string.Empty).Trim();
                    // Here the match is an exact, trimmed START, with no rich-text or newline
                    // stripping, so a relabelled cached text stops counting toward startCount.
                    if (content.Equals("START",StringComparison.OrdinalIgnoreCase)) { startCount++; if(activeVisibleStart==null||!activeVisibleStart.gameObject.activeInHierarchy) activeVisibleStart=t; }
                    // Diagnostic entries stop at 22 per scan, which caps the length of the log
                    // line.
                    if (diagnose && IsCharacterProbeText(content) && entries.Count<22) entries.Add(DescribeVisibleLabel(t.transform,content));
                }
                foreach (var t in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    if (t==null || !t.gameObject.activeInHierarchy) continue;
                    string content=(t.text??string.Empty).Trim();
                    if (content.Equals("START",StringComparison.OrdinalIgnoreCase)) { startCount++; if(activeLegacyStart==null||!activeLegacyStart.gameObject.activeInHierarchy) activeLegacyStart=t; }
                    if (diagnose && IsCharacterProbeText(content) && entries.Count<22) entries.Add("LEGACY "+DescribeVisibleLabel(t.transform,content));
                }
                if (diagnose)
                {
                    visibleLabelProbeCount++;
                    Logger.LogInfo("CHAR visible UI probe #" + visibleLabelProbeCount +
                        " foundUnchangedStartLabels=" + startCount + "; primary=" +
                        (characterPrimaryButton == null ? "none" : characterPrimaryButton.name) +
                        "; entries=[" + string.Join(" || ", entries.ToArray()) + "]");
                }
                // This repeats the relabelling so that a reference found by the scan just above
                // changes in the same call.
                if (activeVisibleStart!=null && activeVisibleStart.gameObject.activeInHierarchy && activeVisibleStart.text!=newLabel) activeVisibleStart.text=newLabel;
                if (activeLegacyStart!=null && activeLegacyStart.gameObject.activeInHierarchy && activeLegacyStart.text!=newLabel) activeLegacyStart.text=newLabel;
            }
            /// <summary>
            /// Trims, cuts at the first '&lt;' and then at the first newline, and trims again.
            /// Example: "  NEW\nsub" gives "NEW". A caption that starts with '&lt;' becomes empty.
            /// </summary>
            private static string NormalizeCharacterProbeCaption(string raw)
            { string value=(raw??String.Empty).Trim(); int rich=value.IndexOf('<'); if(rich>=0)value=value.Substring(0,rich); int nl=value.IndexOf('\n'); if(nl>=0)value=value.Substring(0,nl); return value.Trim(); }
            /// <summary>
            /// Matches case-insensitively against the fixed menu captions and the configured title.
            /// A blank title is not compared at all.
            /// </summary>
            private bool IsCharacterProbeText(string raw)
            { string value=NormalizeCharacterProbeCaption(raw); return value.Equals("START",StringComparison.OrdinalIgnoreCase)||(!string.IsNullOrWhiteSpace(buttonTitle.Value)&&value.Equals(buttonTitle.Value.Trim(),StringComparison.OrdinalIgnoreCase))||value.Equals("ENTER VALHALLA",StringComparison.OrdinalIgnoreCase)||value.Equals("PLAY LOCAL",StringComparison.OrdinalIgnoreCase)||value.Equals("NEW",StringComparison.OrdinalIgnoreCase)||value.Equals("REMOVE",StringComparison.OrdinalIgnoreCase)||value.Equals("MANAGE SAVES",StringComparison.OrdinalIgnoreCase)||value.Equals("BACK",StringComparison.OrdinalIgnoreCase); }
            /// <summary>
            /// The path holds the text's own name plus at most five ancestors, because the loop
            /// stops when depth reaches 5. owner is the nearest Button found by
            /// GetComponentInParent, or "none".
            /// </summary>
            private static string DescribeVisibleLabel(Transform tf, string content)
            {
                Button owner=tf.GetComponentInParent<Button>();
                string path=tf.name; Transform p=tf.parent; int depth=0;
                while (p!=null && depth++<5){path=p.name+"/"+path;p=p.parent;}
                return "'"+content+"' path="+path+" owner="+(owner==null?"none":owner.name)+" pos="+tf.position.ToString();
            }
            /// <summary>
            /// Logs the parent, layout group type, world positions and sibling indices of the two
            /// buttons. It returns without logging when the local button is missing or inactive,
            /// and it reports -1 as the order when the primary button is missing.
            /// </summary>
            private void LogLayoutSnapshot()
            {
                if (localButton==null || !localButton.gameObject.activeInHierarchy) return;
                Transform parent=localButton.transform.parent;
                LayoutGroup group=parent!=null?parent.GetComponent<LayoutGroup>():null;
                RectTransform enter=characterPrimaryButton!=null?characterPrimaryButton.GetComponent<RectTransform>():null;
                RectTransform local=localButton.GetComponent<RectTransform>();
                Logger.LogInfo("CHAR rendered: parent="+(parent==null?"null":parent.name)+
                    " layout="+(group==null?"none":group.GetType().Name)+
                    " enter="+(enter==null?"null":enter.position.ToString())+
                    " play="+(local==null?"null":local.position.ToString())+
                    " order="+(characterPrimaryButton==null?-1:characterPrimaryButton.transform.GetSiblingIndex())+"/"+
                    localButton.transform.GetSiblingIndex());
            }

            /// <summary>
            /// Checks only TMP children, including inactive ones, for a trimmed, case-insensitive
            /// exact match. An inactive or null button always gives false.
            /// </summary>
            private static bool HasText(Button b, string expected)
            {
                if (b == null || !b.gameObject.activeInHierarchy) return false;
                foreach (var t in b.GetComponentsInChildren<TMPro.TMP_Text>(true))
                    if (t.text != null && t.text.Trim().Equals(expected, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }

            /// <summary>
            /// Records each child text's caption the first time it is seen. Later calls never
            /// overwrite an entry, so it keeps the caption from that first capture.
            /// </summary>
            private void CaptureOriginalCharacterLabels(Button button)
            {
                if (button == null) return;
                foreach (var tmp in button.GetComponentsInChildren<TMPro.TMP_Text>(true))
                    if (tmp != null && !originalCharacterLabels.ContainsKey(tmp)) originalCharacterLabels.Add(tmp, tmp.text);
                foreach (var legacy in button.GetComponentsInChildren<Text>(true))
                    if (legacy != null && !originalCharacterLabels.ContainsKey(legacy)) originalCharacterLabels.Add(legacy, legacy.text);
            }

            /// <summary>
            /// Restores every captured text that lies under this button's transform. SetButtonLabel
            /// writes the fallback only when no captured text was found there.
            /// </summary>
            private void RestoreOriginalCharacterLabels(Button button, string fallback)
            {
                if (button == null) return;
                bool restored=false;
                foreach (var kv in originalCharacterLabels)
                {
                    if (kv.Key==null || !kv.Key.transform.IsChildOf(button.transform)) continue;
                    var tmp=kv.Key as TMPro.TMP_Text;
                    if (tmp!=null) { if (tmp.text!=kv.Value) tmp.text=kv.Value; restored=true; }
                    else
                    {
                        var legacy=kv.Key as Text;
                        if (legacy!=null) { if(legacy.text!=kv.Value) legacy.text=kv.Value; restored=true; }
                    }
                }
                if (!restored) SetButtonLabel(button, fallback);
            }

            /// <summary>
            /// Child text components are cached for 2 s. The cache is rebuilt early when the first
            /// cached TMP or legacy text is destroyed or no longer under the button.
            /// </summary>
            private void SetButtonLabel(Button b, string label)
            {
                if (b == null) return;
                ButtonTextCache cache;
                if (!buttonTextCache.TryGetValue(b, out cache) || Time.unscaledTime >= cache.RefreshAfter
                    || (cache.Tmp.Length > 0 && (cache.Tmp[0] == null || !cache.Tmp[0].transform.IsChildOf(b.transform)))
                    || (cache.Legacy.Length > 0 && (cache.Legacy[0] == null || !cache.Legacy[0].transform.IsChildOf(b.transform))))
                {
                    cache = new ButtonTextCache {
                        Tmp = b.GetComponentsInChildren<TMPro.TMP_Text>(true),
                        Legacy = b.GetComponentsInChildren<Text>(true),
                        RefreshAfter = Time.unscaledTime + 2f
                    };
                    buttonTextCache[b] = cache;
                }
                for (int i = 0; i < cache.Tmp.Length; i++)
                {
                    var tmp = cache.Tmp[i];
                    if (tmp != null && tmp.transform.IsChildOf(b.transform))
                    {
                        // Only the first TMP child and the first legacy child get the label; every
                        // other cached child text is set to empty, so each button shows a single
                        // caption per text type.
                        string desired = (i == 0 ? label : string.Empty);
                        if (tmp.text != desired) tmp.text = desired;
                    }
                }
                for (int i = 0; i < cache.Legacy.Length; i++)
                {
                    var text = cache.Legacy[i];
                    if (text != null && text.transform.IsChildOf(b.transform))
                    {
                        string desired = (i == 0 ? label : string.Empty);
                        if (text.text != desired) text.text = desired;
                    }
                }
            }

            /// <summary>
            /// Clears the cached START references and zeroes the probe timers and counters, so both
            /// scans run on their next call. It also marks a refresh as pending, which gives slot
            /// scans the short interval.
            /// </summary>
            private static void AfterCharacterSelectionShown()
            {
                var instance=Plugin.Instance;
                if (instance==null||!instance.pluginEnabled.Value||!instance.QuickConnectOn) return;
                instance.activeVisibleStart=null; instance.activeLegacyStart=null;
                instance.characterRefreshPending=true; instance.characterRefreshTries=0;
                instance.slotProbeCount=0; instance.nextSlotLabelProbe=0f;
                // Reapplies the existing map before rebinding, so rows that are already known show
                // their roles at once.
                instance.ApplyMappedCharacterLabels();
                instance.visibleLabelProbeCount=0; instance.nextVisibleLabelProbe=0f;
                try
                {
                    instance.AttachToCharacterMenu();
                    // A forced rescan runs only when slot actions are mapped. Errors while
                    // attaching are logged as warnings and not thrown.
                    if (instance.nativeSlotActionsMapped) instance.PatchVisibleCharacterSlots(true);
                }
                catch (Exception ex) { instance.Logger.LogWarning("Character select immediate bind failed: "+ex.Message); }
            }

            private void OpenLocalWorldSelection()
            {
                // The null check covers a config entry that has not been bound yet. Nothing
                // happens while shutting down or when the plugin is disabled.
                if (shuttingDown || pluginEnabled == null || !pluginEnabled.Value) return;
                // The pending password is cleared before the saved start action is invoked.
                ClearPendingPassword();
                if (savedStartClick != null) savedStartClick.Invoke();
            }
        }
    }
