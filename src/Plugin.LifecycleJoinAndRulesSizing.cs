/*
 * Drives the companion's lifecycle and its quick-connect join. Each frame, Update first applies
 * any change to the enabled setting, then expires the armed password, runs the audio and
 * loading-screen updates, and on the menu keeps the logo, music, status poll and character-menu
 * buttons attached. It also reloads assets every five seconds. Joining goes from OnEnterValhalla
 * through the rules check to BeginJoin, which arms a static pending password and calls native
 * FejdStartup members found by reflection. The native rules dialog is resized through reflection
 * as well, using sizing fields tied to one dialog object and page until ResetRulesSizingState
 * clears them.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SeneaL.API;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ValhallaMenuCompanion
{
    public sealed partial class Plugin:BaseUnityPlugin
    {
        /// <summary>
        /// Update calls this every frame, but it acts only when pluginEnabled differs from
        /// previousEnabledSetting, so each switch is handled once. Enabling re-arms the menu
        /// probes; disabling releases the rules dialog, the queued join, the password, the UI
        /// overrides and the status-query state.
        /// </summary>
        private void ApplyEnabledSettingTransition()
        {
            bool enabled=pluginEnabled.Value;
            if(enabled==previousEnabledSetting) return;
            previousEnabledSetting=enabled;
            if(enabled)
            {
                // Zeroing these timestamps makes every Time.unscaledTime >= check in Update pass
                // on the next frame. For example, uiNextSearch=0 lets the character menu be
                // searched at once.
                uiNextSearch=0;
                nextLogoProbe=0;
                nextReload=0;
                nextQueryTime=0;
                nextSlotLabelProbe=0;
                characterRefreshPending=true;
                Logger.LogInfo("Companion enabled: menus will rebind on their next native refresh.");
                return;
            }
            // Dropping the armed password and any join queued behind the rules means a later
            // re-enable cannot resume a stale connection.
            ClearPendingPassword();
            joinQueuedAfterRules=false;
            queuedAgreementKey=null;
            // OnRulesDialogClosed runs even if Dialogs.Close throws, so the rules state is
            // released in both cases.
            if(rulesOpen||activeRulesDialog!=null)
            {
                try{if(activeRulesDialog!=null) Dialogs.Close(activeRulesDialog);}
                catch(Exception ex){Logger.LogWarning("Rules dialog disable cleanup failed: "+ex.Message);}
                OnRulesDialogClosed();
            }
            // Clearing the sizing state after the close means a later rules dialog is measured
            // from scratch.
            ResetRulesSizingState();
            // Each restore is wrapped on its own, so one that fails does not skip the ones after
            // it.
            try{RestoreCharacterBindings();}catch(Exception ex){Logger.LogWarning("Character menu disable cleanup failed: "+ex.Message);}
            try{RestoreNativeTitleLogo();}catch(Exception ex){Logger.LogWarning("Logo disable cleanup failed: "+ex.Message);}
            try{RestoreMenuMusicEntry();}catch(Exception ex){Logger.LogWarning("Menu music disable cleanup failed: "+ex.Message);}
            try{RestoreLoadingScreen();}catch(Exception ex){Logger.LogWarning("Loading screen disable cleanup failed: "+ex.Message);}
            try{RestoreDeathlinkWindow();}catch(Exception ex){Logger.LogWarning("Deathlink window disable cleanup failed: "+ex.Message);}
            // queryGeneration is bumped atomically before the completed results are discarded, and
            // the status fields below go back to their unconfigured values.
            Interlocked.Increment(ref queryGeneration);
            ClearCompletedQueryResults();
            lastQueryTarget="";
            statusEndpointCacheReady=false;
            cachedStatusTarget=null;
            serverQuerySnapshot=new QuerySnapshot("NOT CONFIGURED",0,0,false);
            checkingSinceUnscaled=-1;
            lastOnlineResponseUnscaled=-1;
            nextQueryTime=0;
            cachedEnterSnapshot=null;
            Logger.LogInfo("Companion disabled: character controls, rules, branding, loading screen, Deathlink window and queued connection state released.");
        }

        /// <summary>
        /// The steps run in this order: the enabled transition comes first so later checks see the
        /// new setting, then the password expiry, the rules modal check, and the audio and
        /// loading-screen updates. Those updates run even off the menu. The menu-only work follows,
        /// and the timed asset reload comes last.
        /// </summary>
        private void Update()
        {
            ApplyEnabledSettingTransition();
            if(PendingPasswordActive)
            {
                // The armed password is dropped once its five-minute expiry passes, when the
                // plugin is disabled, or when the host, port or password setting has changed since
                // it was armed.
                if(DateTime.UtcNow>=pendingPasswordExpiryUtc || !pluginEnabled.Value || !PendingPasswordMatchesConfiguration())
                    ClearPendingPassword();
            }
            CheckRulesModalLifetime();
            // Each of these calls is guarded on its own, so an exception in one neither stops the
            // others nor aborts the rest of Update.
            try{MenuMusicAfterStartup();}
            catch(Exception ex){Logger.LogWarning("Menu music: update failed: "+ex.Message);}
            try{UpdateMenuAudio();}
            catch(Exception ex){Logger.LogWarning("Menu audio: update failed: "+ex.Message);}
            try{UpdateLoadingScreenRuntime();}
            catch(Exception ex){Logger.LogWarning("Loading screen: update failed: "+ex.Message);}

            if(pluginEnabled.Value&&OnMenu())
            {
                // The logo probe runs at most once every 0.75 s of unscaled time. When the logo
                // setting is off, the native logo is restored instead, on every menu frame.
                if(logoEnabled.Value&&logo!=null&&Time.unscaledTime>=nextLogoProbe)
                {
                    nextLogoProbe=Time.unscaledTime+0.75f;
                    TryApplyNativeTitleLogo();
                }
                else if(!logoEnabled.Value) RestoreNativeTitleLogo();

                if(MenuMusicOn) UpdateMenuMusic();
                else if(menuMusicEntry!=null) RestoreMenuMusicEntry();

                // With quick connect off but its buttons still attached, the character menu
                // bindings are restored so the native controls return.
                if(QuickConnectOn) UpdateServerStatusPoll();
                else if(characterPrimaryButton!=null||localButton!=null)
                {
                    try{RestoreCharacterBindings();}
                    catch(Exception ex){Logger.LogWarning("Character menu cleanup failed: "+ex.Message);}
                }

                FejdStartup startup=FejdStartup.instance;
                if(startup!=null&&startup.m_characterSelectScreen!=null&&
                   startup.m_characterSelectScreen.activeInHierarchy&&QuickConnectOn)
                {
                    // The controls count as missing if either button reference is null or inactive
                    // in the hierarchy, for example after the native screen rebuilt or hid them.
                    bool controlsMissing=characterPrimaryButton==null||localButton==null||
                        !characterPrimaryButton.gameObject.activeInHierarchy||
                        !localButton.gameObject.activeInHierarchy;
                    // Re-attachment is retried at most every 0.05 s while the controls stay
                    // missing. Unlike the other warnings, this one logs the full exception.
                    if(controlsMissing&&Time.unscaledTime>=uiNextSearch)
                    {
                        uiNextSearch=Time.unscaledTime+0.05f;
                        try{AttachToCharacterMenu();}
                        catch(Exception ex){Logger.LogWarning("Character menu attachment failed: "+ex);}
                    }
                }
            }

            // nextReload advances every 5 s even off the menu or while disabled, but the reload
            // itself happens only on the menu with the plugin enabled.
            if(Time.unscaledTime>nextReload)
            {
                nextReload=Time.unscaledTime+5;
                if(pluginEnabled.Value&&OnMenu()) ReloadAssets();
            }
        }

        /// <summary>
        /// Rules are reloaded without force here, so ReloadRules skips the read when the path,
        /// write time and length match the cached values.
        /// </summary>
        private void ReloadAssets()
        {
            if(RulesFeatureOn) ReloadRules(false);
            ReloadLogo();
            ReloadLoadingScreenFiles();
            ReloadTooltipFile();
            ReloadMenuMusicFiles();
        }

        /// <summary>
        /// Runs one teardown step and logs any failure under the given name. The logging call is
        /// guarded too, so OnDestroy always continues to its next step.
        /// </summary>
        private void CleanupStep(string name,Action operation)
        {
            try{if(operation!=null)operation();}
            catch(Exception ex){try{Logger.LogWarning(name+" cleanup failed: "+ex.Message);}catch{}}
        }

        /// <summary>
        /// shuttingDown is set first, so TryResizeCurrentNativeRulesDialog returns false from here
        /// on. The event handlers are unsubscribed before anything is torn down, and each restore
        /// runs through CleanupStep so one failure cannot stop the rest.
        /// </summary>
        private void OnDestroy()
        {
            shuttingDown=true;
            SceneManager.activeSceneChanged-=OnActiveSceneChanged;
            AudioSettings.OnAudioConfigurationChanged-=OnAudioConfigurationChanged;
            statusEndpointCacheReady=false;
            cachedStatusTarget=null;
            Interlocked.Increment(ref queryGeneration);
            ClearCompletedQueryResults();
            ClearPendingPassword();
            joinQueuedAfterRules=false;
            queuedAgreementKey=null;
            displayedAgreementKey=null;
            displayedRulesDigest=null;
            CleanupStep("rules dialog",()=>{if(activeRulesDialog!=null) Dialogs.Close(activeRulesDialog);});
            activeRulesDialog=null;
            ResetRulesSizingState();
            rulesOpen=false;
            pendingJoin=false;
            rulesPages.Clear();
            // RemoveEventHandler is called with a null target, which detaches the stored handler
            // from a static event.
            CleanupStep("canvas render hook",()=>{if(canvasRenderEvent!=null&&canvasRenderHandler!=null)canvasRenderEvent.RemoveEventHandler(null,canvasRenderHandler);});
            canvasRenderEvent=null;
            canvasRenderHandler=null;
            // UnpatchSelf removes only the patches applied through this Harmony instance.
            CleanupStep("Harmony patches",()=>{if(harmony!=null)harmony.UnpatchSelf();});
            CleanupStep("character bindings",RestoreCharacterBindings);
            CleanupStep("title logo",RestoreNativeTitleLogo);
            cachedTitleLogoRoot=null;
            cachedTitleMenu=null;
            // The logo sprite and texture are destroyed as Unity objects, and their references are
            // nulled afterwards so nothing later touches the destroyed objects.
            CleanupStep("logo sprite",()=>{if(logoSprite!=null)Destroy(logoSprite);});
            CleanupStep("logo texture",()=>{if(logo!=null)Destroy(logo);});
            logoSprite=null;
            logo=null;
            CleanupStep("loading screen",RestoreLoadingScreen);
            CleanupStep("loading image",ReleaseLoadingImage);
            CleanupStep("menu music",ReleaseMenuMusic);
            CleanupStep("menu audio",()=>{if(menuAudioApplied)RestorePlayerAudio();});
            CleanupStep("Deathlink window",RestoreDeathlinkWindow);
            deathlinkRestyle=null;
            cachedEnterSnapshot=null;
            cachedEnterTitle=cachedEnterLabel=null;
            // Instance is cleared only while it still refers to this plugin, so a different
            // instance already registered is left in place.
            if(ReferenceEquals(Instance,this))Instance=null;
        }

        /// <summary>
        /// Puts every static pending-password field back to its empty state. It runs before arming,
        /// on expiry, on disable, on a failed or cancelled join, and on destroy.
        /// </summary>
        private static void ClearPendingPassword()
        {
            PendingPassword=null;
            PendingPasswordActive=false;
            pendingPasswordExpiryUtc=DateTime.MinValue;
            pendingPasswordHost=null;
            pendingPasswordPort=0;
        }

        /// <summary>
        /// Nothing is armed when the configured password is null or empty. Otherwise the password
        /// is remembered with the trimmed host and the port, so PendingPasswordMatchesConfiguration
        /// can detect setting changes, and it stays valid for five minutes.
        /// </summary>
        private void ArmPendingPassword()
        {
            ClearPendingPassword();
            string configured=password.Value;
            if(string.IsNullOrEmpty(configured)) return;
            PendingPassword=configured;
            pendingPasswordHost=(host.Value??string.Empty).Trim();
            pendingPasswordPort=port.Value;
            pendingPasswordExpiryUtc=DateTime.UtcNow.AddMinutes(5);
            PendingPasswordActive=true;
        }

        /// <summary>
        /// The host is compared case-insensitively after trimming, and the password ordinally with
        /// null treated as empty. For example, an armed host "MyHost" still matches a configured
        /// "myhost ", but a changed port or password does not match.
        /// </summary>
        private bool PendingPasswordMatchesConfiguration()
        {
            return PendingPasswordActive&&PendingPassword!=null&&
                string.Equals(pendingPasswordHost,(host.Value??string.Empty).Trim(),StringComparison.OrdinalIgnoreCase)&&
                pendingPasswordPort==port.Value&&
                string.Equals(PendingPassword,password.Value??string.Empty,StringComparison.Ordinal);
        }

        /// <summary>
        /// The request is ignored while the plugin is disabled, quick connect is off, the rules
        /// dialog is open, or a join is already queued behind the rules. When rules are required,
        /// they are force-read from disk so the agreement shows the current file, and unavailable
        /// rules block the join with a notice.
        /// </summary>
        private void OnEnterValhalla()
        {
            if(!pluginEnabled.Value||!QuickConnectOn||rulesOpen||joinQueuedAfterRules)return;
            if(RulesRequired)
            {
                ReloadRules(true);
                if(!rulesAvailable)
                {
                    Logger.LogWarning("Cannot present rules agreement: rules file is unavailable or empty.");
                    ShowNativeNotice("SERVER RULES UNAVAILABLE","The server rules file is missing or invalid. Please contact the server administrator.");
                    return;
                }
            }
            if(RulesRequired&&!Accepted())ShowRulesForAgreement();
            else BeginJoin();
        }

        /// <summary>
        /// The steps run in this order: validate the address and port, confirm character selection
        /// is still open, build the join data, resolve the native members, arm the password, queue
        /// the join, verify the queued endpoint, and only then start the selected character.
        /// </summary>
        private void BeginJoin()
        {
            // Clearing first means a cancelled or failed attempt never leaves a password armed by
            // an earlier attempt.
            ClearPendingPassword();
            if(!pluginEnabled.Value)
            {
                Logger.LogWarning("Quick Connect: companion disabled; join not attempted.");
                return;
            }
            string parsedHost;
            // The port must lie in 1..65535 so the ushort casts below cannot wrap. For example,
            // 70000 would otherwise become 4464.
            if(!ReleaseConfigValidation.TryGetServerAddress(host.Value,out parsedHost)||
                port.Value<1||port.Value>65535)
            {
                Logger.LogWarning("Quick Connect: set a valid ServerAddress and ServerPort first.");
                ShowNativeNotice("CONNECTION NOT STARTED","The server address or port is not configured.");
                return;
            }

            try
            {
                FejdStartup native=FejdStartup.instance;
                if(native==null)throw new InvalidOperationException("FejdStartup instance is not available.");
                if(native.m_characterSelectScreen==null||!native.m_characterSelectScreen.activeInHierarchy)
                {
                    Logger.LogWarning("Quick Connect: character selection is no longer open; join cancelled.");
                    return;
                }

                var endpoint=new ServerJoinDataDedicated(parsedHost,(ushort)port.Value);
                var data=new ServerJoinData(endpoint);
                if(!data.IsValid)
                {
                    Logger.LogError("Quick Connect: dedicated server join data is invalid.");
                    ShowNativeNotice("CONNECTION NOT STARTED","The configured server address is not valid.");
                    return;
                }

                // All three members are looked up by name. If any is missing, no native call is
                // made and the password is never armed.
                MethodInfo proceed=AccessTools.Method(typeof(FejdStartup),"ProceedJoinRequest",new[]{typeof(ServerJoinData)});
                MethodInfo start=AccessTools.Method(typeof(FejdStartup),"OnCharacterStart",Type.EmptyTypes);
                FieldInfo queued=AccessTools.Field(typeof(FejdStartup),"m_queuedJoinServer");
                if(proceed==null||start==null||queued==null)
                {
                    Logger.LogError("Quick Connect: missing native join members (proceed="+(proceed!=null)+", characterStart="+(start!=null)+", queuedServer="+(queued!=null)+").");
                    ShowNativeNotice("CONNECTION NOT STARTED","This Valheim version has an unsupported server join API. Please share the BepInEx log.");
                    return;
                }

                // The password is armed only after every check has passed and right before
                // ProceedJoinRequest, so it is available while the native join runs.
                ArmPendingPassword();
                Logger.LogInfo("Quick Connect: queueing server join; port="+port.Value+
                    ", configuredPassword="+PendingPasswordActive+". Password value is never logged.");
                proceed.Invoke(native,new object[]{data});

                // m_queuedJoinServer is read back after ProceedJoinRequest, and OnCharacterStart
                // runs only if its type, port and host match what was requested. A mismatch clears
                // the password instead.
                object queuedValue=queued.GetValue(native);
                if(!(queuedValue is ServerJoinData))throw new InvalidOperationException("Valheim did not return queued ServerJoinData.");
                ServerJoinData queuedData=(ServerJoinData)queuedValue;
                if(!queuedData.IsValid||queuedData.m_type!=data.m_type||
                    queuedData.Dedicated.m_port!=(ushort)port.Value||
                    !string.Equals(queuedData.Dedicated.m_host,parsedHost,StringComparison.OrdinalIgnoreCase))
                {
                    ClearPendingPassword();
                    Logger.LogWarning("Quick Connect: Valheim did not queue the configured endpoint; selected-character start was not invoked.");
                    ShowNativeNotice("CONNECTION NOT STARTED","Valheim did not accept the server join request. Please retry or use Join IP.");
                    return;
                }

                Logger.LogInfo("Quick Connect: queued endpoint verified; invoking native OnCharacterStart for selected character.");
                start.Invoke(native,null);
                Logger.LogInfo("Quick Connect: selected-character join started. Watch Valheim networking messages for connection result.");
            }
            catch(Exception ex)
            {
                ClearPendingPassword();
                // Methods called through reflection throw TargetInvocationException, so the inner
                // exception is logged when present.
                Exception actual=ex is TargetInvocationException&&ex.InnerException!=null?ex.InnerException:ex;
                Logger.LogError("Quick Connect: native join request failed: "+actual);
                ShowNativeNotice("CONNECTION NOT STARTED","Valheim could not start the server connection. Check BepInEx/LogOutput.log for details.");
            }
        }

        /// <summary>
        /// Reads the static ServerPassword through its property getter, or else through the backing
        /// field named &lt;ServerPassword&gt;k__BackingField. It returns true whenever either
        /// member exists, even if the value is null, and false only when neither is found.
        /// </summary>
        private static bool TryGetServerPassword(out string value)
        {
            value=null;
            MethodInfo getter=AccessTools.PropertyGetter(typeof(FejdStartup),"ServerPassword");
            if(getter!=null)
            {
                value=getter.Invoke(null,null) as string;
                return true;
            }
            FieldInfo backing=AccessTools.Field(typeof(FejdStartup),"<ServerPassword>k__BackingField");
            if(backing==null)return false;
            value=backing.GetValue(null) as string;
            return true;
        }

        /// <summary>
        /// Uses the same lookup order as TryGetServerPassword and returns whether a setter or
        /// backing field was found and written.
        /// </summary>
        private static bool TrySetServerPassword(string value)
        {
            MethodInfo setter=AccessTools.PropertySetter(typeof(FejdStartup),"ServerPassword");
            if(setter!=null)
            {
                setter.Invoke(null,new object[]{value});
                return true;
            }
            FieldInfo backing=AccessTools.Field(typeof(FejdStartup),"<ServerPassword>k__BackingField");
            if(backing==null)return false;
            backing.SetValue(null,value);
            return true;
        }

        /// <summary>
        /// Path.GetFileName strips any directories, so the file is always read from dataFolder. For
        /// example, "sub/rules.txt" becomes "rules.txt". Files larger than 262144 bytes (256 KiB)
        /// and whitespace-only files mark the rules unavailable. missingRulesLogged limits each
        /// warning to once until a successful load resets it.
        /// </summary>
        private void ReloadRules(bool force)
        {
            try
            {
                string configuredFile=Path.GetFileName(rulesFilename.Value??"rules.txt");
                string file=Path.Combine(dataFolder,configuredFile);
                if(!File.Exists(file))
                {
                    rulesAvailable=false;
                    if(!missingRulesLogged){Logger.LogWarning("Rules file missing; quick-connect agreement will not be offered until rules are available: "+file);missingRulesLogged=true;}
                    return;
                }
                FileInfo info=new FileInfo(file);
                const long maxRulesBytes=262144L;
                if(info.Length>maxRulesBytes)
                {
                    rulesAvailable=false;
                    if(!missingRulesLogged){Logger.LogWarning("Rules file exceeds 256 KiB; quick-connect agreement is unavailable until corrected.");missingRulesLogged=true;}
                    return;
                }
                // Without force, an unchanged file is not read again: same path, same
                // LastWriteTimeUtc and same Length. This check applies only while rules are
                // already available.
                if(!force&&rulesAvailable&&loadedRulesPath==file&&loadedRulesUtc==info.LastWriteTimeUtc&&loadedRulesLength==info.Length)return;
                string text=File.ReadAllText(file);
                if(string.IsNullOrWhiteSpace(text))
                {
                    rulesAvailable=false;
                    if(!missingRulesLogged){Logger.LogWarning("Rules file is empty; rules acceptance is disabled until valid rules are supplied.");missingRulesLogged=true;}
                    return;
                }
                rulesText=text;
                loadedRulesPath=file;
                loadedRulesUtc=info.LastWriteTimeUtc;
                loadedRulesLength=info.Length;
                rulesAvailable=true;
                missingRulesLogged=false;
            }
            catch(Exception ex)
            {
                rulesAvailable=false;
                Logger.LogWarning("Rules file read failed: "+ex.Message);
            }
        }


        /// <summary>
        /// A null type here makes the native resize give up and return false.
        /// </summary>
        private static Type NativeDialogType()
        {
            return SeneaLCompatibility.NativeDialogType();
        }

        /// <summary>
        /// rulesSizingPage=-1 can never equal a valid page index, so the next resize captures the
        /// original dialog size again.
        /// </summary>
        private void ResetRulesSizingState()
        {
            resizedNativeDialog=null;
            rulesSizingDialog=null;
            rulesSizingPage=-1;
            rulesSizingOriginalWidth=0;
            rulesSizingOriginalHeight=0;
            rulesSizingAppliedHeight=0;
            rulesSizingLogComplete=false;
        }

        /// <summary>
        /// Returns true once the dialog is settled for this dialog and page, and false when sizing
        /// cannot proceed or should be tried again. The guard rejects calls during shutdown or a
        /// page transition, and calls where the dialog is no longer the active one, the page has
        /// changed or is out of range, or the dialog is closed.
        /// </summary>
        private bool TryResizeCurrentNativeRulesDialog(Dialog expectedDialog,int expectedPage,
            bool refineCurrentHeight)
        {
            if(shuttingDown||!rulesOpen||rulesPageTransitioning||expectedDialog==null||
                !ReferenceEquals(activeRulesDialog,expectedDialog)||expectedPage!=rulesPageIndex||
                expectedPage<0||expectedPage>=rulesPages.Count||!expectedDialog.IsOpen)
            {
                return false;
            }
            try
            {
                Type nativeType=NativeDialogType();
                if(nativeType==null)return false;
                PropertyInfo currentProperty=nativeType.GetProperty("Top",
                    BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic);
                const BindingFlags instanceMembers=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
                FieldInfo widthField=nativeType.GetField("_w",instanceMembers);
                FieldInfo heightField=nativeType.GetField("_h",instanceMembers);
                FieldInfo rootField=nativeType.GetField("Root",instanceMembers);
                MethodInfo setSize=nativeType.GetMethod("SetSize",instanceMembers,null,
                    new[]{typeof(float),typeof(float)},null);
                if(currentProperty==null||widthField==null||heightField==null||
                    rootField==null||setSize==null)
                {
                    return false;
                }
                // Top gives the native dialog currently on screen. If it is already settled for
                // this page, nothing is measured again.
                object currentDialog=currentProperty.GetValue(null,null);
                if(currentDialog==null)return false;
                if(ReferenceEquals(resizedNativeDialog,currentDialog)&&
                    ReferenceEquals(rulesSizingDialog,currentDialog)&&
                    rulesSizingPage==expectedPage)return true;

                RectTransform dialogRoot=rootField.GetValue(currentDialog) as RectTransform;
                if(dialogRoot==null||!dialogRoot.gameObject.activeInHierarchy)return false;
                // The original width and height are read from "_w" and "_h" once per dialog and
                // page. Later calls therefore scale from the native size, not from an already
                // enlarged one.
                if(!ReferenceEquals(rulesSizingDialog,currentDialog)||rulesSizingPage!=expectedPage)
                {
                    rulesSizingDialog=currentDialog;
                    rulesSizingPage=expectedPage;
                    rulesSizingOriginalWidth=Convert.ToSingle(widthField.GetValue(currentDialog));
                    rulesSizingOriginalHeight=Convert.ToSingle(heightField.GetValue(currentDialog));
                    rulesSizingAppliedHeight=0;
                    rulesSizingLogComplete=false;
                }

                float originalWidth=rulesSizingOriginalWidth;
                float originalHeight=rulesSizingOriginalHeight;
                // Sizes of 1 or less are treated as a layout that is not ready yet, so the call
                // returns false.
                if(originalWidth<=1||originalHeight<=1)return false;
                // The scale is clamped to 1..2. At about 1 the native size is kept and the dialog
                // counts as settled.
                float scale=Mathf.Clamp(rulesNativeDialogScale.Value,1.0f,2.0f);
                if(scale<=1.001f)
                {
                    resizedNativeDialog=currentDialog;
                    return true;
                }

                // Cap against the enclosing canvas so a larger setting does not overlap the menu edge.
                float availableWidth=Screen.width;
                float availableHeight=Screen.height;
                Transform parent=dialogRoot.parent;
                // Up to eight parents are walked to find the first RectTransform at least as large
                // as the original dialog; otherwise the screen size is used.
                for(int depth=0;parent!=null&&depth<8;depth++,parent=parent.parent)
                {
                    RectTransform candidate=parent as RectTransform;
                    if(candidate==null||candidate.rect.width<originalWidth||candidate.rect.height<originalHeight)continue;
                    availableWidth=candidate.rect.width;
                    availableHeight=candidate.rect.height;
                    break;
                }

                // Example: an original size of 600x400, scale 1.5 and a 1920x1080 canvas give
                // width max(600, min(900, 1766.4))=900 and height max(400, min(600, 928.8))=600.
                // The result is never below the original size.
                float width=Mathf.Max(originalWidth,
                    Mathf.Min(originalWidth*scale,availableWidth*0.92f));
                float height=Mathf.Max(originalHeight,
                    Mathf.Min(originalHeight*scale,availableHeight*0.86f));
                // On refinement passes, the last applied height is reused instead of jumping back
                // to the maximum.
                float workingHeight=refineCurrentHeight&&rulesSizingAppliedHeight>0?
                    rulesSizingAppliedHeight:height;
                setSize.Invoke(currentDialog,new object[]{width,workingHeight});
                rulesSizingAppliedHeight=workingHeight;

                RectTransform textAreaBeforeConvergence;
                float measuredContentHeight;
                // TryExpandNativeRulesBody lays the page text into the dialog and reports the text
                // area and the measured content height. If it fails, the call returns false.
                if(!TryExpandNativeRulesBody(dialogRoot,rulesPages[expectedPage],
                    out textAreaBeforeConvergence,out measuredContentHeight)||
                    textAreaBeforeConvergence==null||measuredContentHeight<=1f)
                {
                    return false;
                }
                // The text overflows when its area is shorter than the content plus a 4-unit
                // margin. Below the maximum height, the dialog is set to the maximum and accepted;
                // already at the maximum, the call returns false.
                if(textAreaBeforeConvergence.rect.height<measuredContentHeight+4f)
                {
                    if(workingHeight<height-1f)
                    {
                        setSize.Invoke(currentDialog,new object[]{width,height});
                        rulesSizingAppliedHeight=height;
                        RectTransform fallbackTextArea;
                        float fallbackContentHeight;
                        TryExpandNativeRulesBody(dialogRoot,rulesPages[expectedPage],
                            out fallbackTextArea,out fallbackContentHeight);
                        Logger.LogWarning("Rules visual-fit text-area safety fallback, page "+(expectedPage+1));
                        resizedNativeDialog=currentDialog;
                        return true;
                    }
                    return false;
                }

                // The gap runs from the bottom of the content (text-area top minus the content
                // height in world units) to the highest action label, converted to dialog units.
                // Example: top 500, content 200, action top 250, both scales 1, giving a gap of
                // 50.
                float actionTopWorldY;
                if(!TryFindRulesActionTop(dialogRoot,out actionTopWorldY))return false;
                Vector3[] textCorners=new Vector3[4];
                textAreaBeforeConvergence.GetWorldCorners(textCorners);
                float textAreaWorldScaleY=Mathf.Max(0.0001f,
                    Mathf.Abs(textAreaBeforeConvergence.lossyScale.y));
                float dialogWorldScaleY=Mathf.Max(0.0001f,Mathf.Abs(dialogRoot.lossyScale.y));
                float gapBeforeConvergence=(textCorners[1].y-measuredContentHeight*textAreaWorldScaleY
                    -actionTopWorldY)/dialogWorldScaleY;
                // A NaN or infinite gap, or one larger than three times the maximum height, is
                // treated as an unreliable layout reading.
                if(float.IsNaN(gapBeforeConvergence)||float.IsInfinity(gapBeforeConvergence)||
                    Mathf.Abs(gapBeforeConvergence)>height*3)
                {
                    return false;
                }

                const float desiredGap=34f;
                const float tolerance=12f;
                const float frameJitter=2f;
                // The floor is the largest of 245, 38% of the original height and the content plus
                // 130, capped at the maximum. With an original height of 400, content 200 and a
                // maximum of 600, the floor is max(245, 152, 330)=330.
                float reliableMinimumHeight=Mathf.Min(height,
                    Mathf.Max(245f,Mathf.Max(originalHeight*0.38f,measuredContentHeight+130f)));
                // Continuing the example: 600-(50-34)=584, clamped to 330..600 gives 584. Since
                // |50-34|=16 exceeds 12 and |584-600|=16 is at least 2, the dialog shrinks to 584.
                float targetHeight=Mathf.Clamp(workingHeight-(gapBeforeConvergence-desiredGap),
                    reliableMinimumHeight,height);
                bool exact=Mathf.Abs(gapBeforeConvergence-desiredGap)<=tolerance;
                bool unchanged=Mathf.Abs(targetHeight-workingHeight)<frameJitter;
                // The dialog is settled when the gap is within 12 units of 34 or the change is
                // under 2 units. It logs once per dialog and page, and limited is true when
                // clamping, not the gap, stopped further change.
                if(exact||unchanged)
                {
                    resizedNativeDialog=currentDialog;
                    if(!rulesSizingLogComplete)
                    {
                        rulesSizingLogComplete=true;
                        Logger.LogInfo("Rules visual-fit page "+(expectedPage+1)+
                            ": gap="+gapBeforeConvergence.ToString("0")+
                            ", target="+desiredGap.ToString("0")+
                            ", content="+measuredContentHeight.ToString("0")+
                            ", frame="+workingHeight.ToString("0")+
                            ", max="+height.ToString("0")+
                            ", limited="+(!exact&&unchanged));
                    }
                    return true;
                }

                // After the shrink, the page is measured again. If the text no longer fits, the
                // dialog returns to the maximum height and is accepted; otherwise false is
                // returned, so the next call measures from the new height.
                setSize.Invoke(currentDialog,new object[]{width,targetHeight});
                rulesSizingAppliedHeight=targetHeight;
                RectTransform textAreaAfterShrink;
                float contentHeightAfterShrink;
                if(TryExpandNativeRulesBody(dialogRoot,rulesPages[expectedPage],
                    out textAreaAfterShrink,out contentHeightAfterShrink)&&
                    textAreaAfterShrink!=null&&contentHeightAfterShrink>1f&&
                    textAreaAfterShrink.rect.height<contentHeightAfterShrink+4f)
                {
                    // The shrunken frame no longer fits the measured content; return to the maximum height.
                    setSize.Invoke(currentDialog,new object[]{width,height});
                    rulesSizingAppliedHeight=height;
                    RectTransform fallbackTextArea;
                    float fallbackContentHeight;
                    TryExpandNativeRulesBody(dialogRoot,rulesPages[expectedPage],
                        out fallbackTextArea,out fallbackContentHeight);
                    Logger.LogWarning("Rules visual-fit shrink rejected: insufficient text area, page "+
                        (expectedPage+1));
                    resizedNativeDialog=currentDialog;
                    return true;
                }
                return false;
            }
            catch(Exception ex)
            {
                // nativeResizeMissingLogged is never reset here, so this warning appears at most
                // once per plugin instance.
                if(!nativeResizeMissingLogged)
                {
                    nativeResizeMissingLogged=true;
                    Exception actual=ex is TargetInvocationException&&ex.InnerException!=null?
                        ex.InnerException:ex;
                    Logger.LogWarning("Rules native layout unavailable; leaving SeneaL window unchanged: "+
                        actual.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Finds the highest top edge among the action-button labels in world space, including
        /// inactive children. Legacy Text is searched only when no TMP label matched, and false is
        /// returned when neither search finds a label.
        /// </summary>
        private static bool TryFindRulesActionTop(RectTransform dialogRoot,out float actionTopWorldY)
        {
            actionTopWorldY=float.NegativeInfinity;
            if(dialogRoot==null)return false;
            TMP_Text[] texts=dialogRoot.GetComponentsInChildren<TMP_Text>(true);
            for(int i=0;i<texts.Length;i++)
            {
                TMP_Text component=texts[i];
                if(component==null||!IsNativeRulesActionLabel(component.text))continue;
                Vector3[] corners=new Vector3[4];
                component.rectTransform.GetWorldCorners(corners);
                actionTopWorldY=Mathf.Max(actionTopWorldY,corners[1].y);
            }
            if(float.IsNegativeInfinity(actionTopWorldY))
            {
                Text[] legacyTexts=dialogRoot.GetComponentsInChildren<Text>(true);
                for(int i=0;i<legacyTexts.Length;i++)
                {
                    Text component=legacyTexts[i];
                    if(component==null||!IsNativeRulesActionLabel(component.text))continue;
                    Vector3[] corners=new Vector3[4];
                    component.rectTransform.GetWorldCorners(corners);
                    actionTopWorldY=Mathf.Max(actionTopWorldY,corners[1].y);
                }
            }
            return !float.IsNegativeInfinity(actionTopWorldY);
        }

        /// <summary>
        /// A caption matches only if, after trimming, it equals one of these five captions,
        /// ignoring case. For example, " Agree &amp; Join " matches, but "AGREE" does not.
        /// </summary>
        private static bool IsNativeRulesActionLabel(string caption)
        {
            if(string.IsNullOrEmpty(caption))return false;
            string value=caption.Trim();
            return string.Equals(value,"NEXT PAGE",StringComparison.OrdinalIgnoreCase)||
                string.Equals(value,"BACK",StringComparison.OrdinalIgnoreCase)||
                string.Equals(value,"DECLINE",StringComparison.OrdinalIgnoreCase)||
                string.Equals(value,"AGREE & JOIN",StringComparison.OrdinalIgnoreCase)||
                string.Equals(value,"CLOSE",StringComparison.OrdinalIgnoreCase);
        }
    }
}
