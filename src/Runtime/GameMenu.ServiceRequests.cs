/*
 * Runs the menu's long-running service requests: casting placement, player search, configuration
 * publishing, Sparks checkout, team matchmaking and game updates. Most async handlers record a
 * snapshot before awaiting, such as a revision counter, the account context, the dialog surface or
 * the current page. After the await they compare that snapshot with the live state and drop late
 * replies when the view has moved on. Busy flags such as playerSearchBusy, configurationBusy,
 * castingSubmitting and shopOperationWorking block a second start while a request is in flight.
 * The two iterator methods poll an updater or a web request and stop early once their dialog
 * surface is gone.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using PlayFab;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using Unity.Services.Qos;
using Unity.Services.Qos.Models;
namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// Keeps the selected id and the visit revision before awaiting Place. Afterwards the reply
        /// is ignored if the menu closed, the page or selection changed, fit mode ended, the
        /// revision advanced or the singleton was replaced.
        /// </summary>
        async void RefreshCastingFit(){var service=Syrinoring.Instance;string id=service.Selected?.id;int visit=castingVisitRevision;
            bool changed=await service.Place(castingPlacement);
            if(this==null||!IsOpen||Page!=MenuPage.Syrinoring||!castingFit||visit!=castingVisitRevision||service!=Syrinoring.Instance||service.Selected?.id!=id)return;
            // Only a request whose status is GameTerms.SyrinorPlacementRequested is tracked as
            // pending; any other status clears the pending id to null.
            castingFitPendingId=service.Selected?.placementRequest?.status==GameTerms.SyrinorPlacementRequested?service.Selected.placementRequest.id:null;
            // A changed placement is refreshed and checked again before fit mode ends. An
            // unchanged one only updates the status text.
            if(changed){await service.Refresh();if(this!=null&&IsOpen&&Page==MenuPage.Syrinoring&&castingFit&&visit==castingVisitRevision&&service.Selected?.id==id){castingFit=false;BuildSyrinoring();}}
            else UpdateCastingFitStatus();
        }
        async void SearchPlayers(string query){query=(query??"").Trim();
            // A null query becomes empty, and anything under two characters after trimming shows a
            // notice without sending a request.
            if(query.Length<2){roomCodeNotice=Phrase.FriendSearchShort;BuildPage();return;}
            // A search started while another is running is ignored, not queued.
            if(playerSearchBusy)return;
            // The page is rebuilt with cleared results here, so the searching notice appears
            // before the await.
            playerSearchBusy=true;int token=++playerSearchRevision;var context=PlayFabAccount.Instance.Context;playerSearchQuery=query;roomCodeNotice=Phrase.FriendSearching;playerSearchResults=Array.Empty<CommunitySocial.Identity>();BuildPage();
            try{
                var result=await CommunitySocial.Read<CommunitySocial.SearchResult>(Phrase.Search,new CommunitySocial.SearchQuery{query=query});
                // A newer search or an account switch makes this reply stale.
                if(token!=playerSearchRevision||context!=PlayFabAccount.Instance.Context)return;
                playerSearchResults=result.players??Array.Empty<CommunitySocial.Identity>();
                // A throttled status takes precedence over an empty result list.
                roomCodeNotice=result.status==CommunitySocial.SearchResult.Throttled?Phrase.FriendSearchWait:playerSearchResults.Length==0?Phrase.FriendSearchEmpty:Phrase.FriendSearchReady;
            }catch(Exception error){if(token==playerSearchRevision&&context==PlayFabAccount.Instance.Context)roomCodeNotice=error.Message;}
            finally{if(token==playerSearchRevision){playerSearchBusy=false;if(Page==MenuPage.AddFriend&&context==PlayFabAccount.Instance.Context)BuildPage();}}
        }
        async void ConfigurationApply(object request){
            // Ignored while a publish is running or when the player may not tune this world.
            if(configurationBusy||!PlayerAccess.CanTune(world))return;
            // The request stays in configurationRetry until a publish succeeds, so after a failure
            // it is still held.
            configurationBusy=true;configurationRetry=request;configurationMessage=Phrase.DialogWorking;BuildPage();
            try{var release=await GameConfiguration.Publish(request,Ruleset.SchemeOf(world.tuning));
                configurationRetry=null;configurationReviewed=false;configurationBase=release.version;
                // In both success and failure the finally block returns an open menu to the
                // release page with the first entry selected.
                configurationMessage=Phrase.ConfigurationPublished+release.version+Phrase.ConfigurationPublishedSuffix+GameConfiguration.DefaultScheme+Phrase.ConfigurationPublishedEnd;
            }catch(Exception error){configurationMessage=error.Message;}
            finally{configurationBusy=false;if(this!=null&&IsOpen){Page=MenuPage.ConfigurationRelease;Selection=0;BuildPage();}}
        }
        /// <summary>
        /// Refuses to run while a submission is active or the service is busy. The save's requestId
        /// is recorded to detect a newly submitted request later.
        /// </summary>
        async Task SyrinoringOperation(Func<Task>operation){var service=Syrinoring.Instance;if(castingSubmitting||service.Busy)return;string start=service.Save.requestId,notice=null;int visit=castingVisitRevision;castingSubmitting=true;
            if(castingMessage!=null)castingMessage.text=Phrase.DialogWorking;
            try{
                // The operation is started before it is awaited. If the service has already
                // entered Submitting, the page is rebuilt with the start message while the work
                // continues.
                var work=operation();
                if(service.Submitting){BuildSyrinoring();if(castingMessage!=null)castingMessage.text=Phrase.CastingStart;}
                await work;
            }catch(Exception error){notice=error.Message;Debug.LogWarning(Phrase.CastingOperationFailed+error.Message);}
            finally{castingSubmitting=false;}
            if(!service.Submitting)return;
            string submitted=service.Save.requestId;
            // The hall offering starts only for a new, non-empty requestId that matches a saved
            // job, and only while the hall is not already arriving.
            if(!string.IsNullOrEmpty(submitted)&&submitted!=start&&service.Save.jobs.Any(job=>job.requestId==submitted)&&!castingHall.Arriving)castingHall.BeginOffering();
            // An error notice overwrites whatever message the rebuild set.
            BuildSyrinoring();if(notice!=null&&castingMessage!=null)castingMessage.text=notice;
        }
        // One purchase reservation per quote and amount. Its request identity is
        // reused, so a second click loads that same order instead of creating
        // another charge.
        async void StartSparksCheckout(Oddment item,SparksQuote quote,int amount,bool attest){
            // The amount is formatted with the invariant culture before validation, so locale
            // digit rules do not affect the check.
            if(shopOperationWorking)return;if(!ShopCheckout.TryTopUpAmount(amount.ToString(System.Globalization.CultureInfo.InvariantCulture),quote,out _)){ShowShopItem(item,Phrase.DialogInvalid);return;}
            shopOperationWorking=true;ShowShopItem(item,Phrase.ShopOrderWorking);
            // The dialog surface is kept so a reply can be discarded if the dialog was replaced
            // meanwhile.
            dialogWorking=true;GameObject surface=dialogSurface;const string choicePrefix="TorrinexTD.SparksCheckoutRequest.";
            try{
                if(attest)await ShopCheckout.Request<SparksEligibility>(Phrase.ShopKnowledgeEndpoint,new SparksAttestation{version=quote.version});
                // The key combines player, quote version and amount. For example, version 3 and
                // amount 500 give prefix + player + ".3.500".
                string key=choicePrefix+PlayFabAccount.Instance.PlayerId+"."+quote.version+"."+amount;
                // A new GUID is saved to PlayerPrefs at once, so later attempts with the same key
                // reuse it.
                string request=PlayerPrefs.GetString(key,Phrase.Empty);if(string.IsNullOrEmpty(request)){request=Guid.NewGuid().ToString();PlayerPrefs.SetString(key,request);PlayerPrefs.Save();}
                var reply=await ShopCheckout.Request<SparksCheckoutReply>(Phrase.ShopOrderEndpoint,new SparksCheckoutRequest{requestId=request,version=quote.version,sparks=amount,expectedMinor=amount});
                // The reply is discarded if the menu closed, the wallet page was left or the
                // dialog surface changed.
                if(this==null||!IsOpen||Page!=walletPage||dialogSurface!=surface)return;
                walletReturnItem=item;walletLeftGame=false;walletOrderId=reply.id;walletRequestKey=key;walletCheckoutUrl=ShopCheckout.TrustedUrl(reply.url)?reply.url:null;walletAccountRevision=PlayFabAccount.Instance.Revision;walletRefreshGeneration++;shopOperationWorking=dialogWorking=false;walletState=SparksPaymentState.CheckoutOpen;walletPaymentConfirmed=false;
                // Any status other than Paid goes to CheckOddment. Only Paid continues to the URL
                // check and opens the URL.
                if(reply.status!=SparksCheckoutReply.Paid){CheckOddment(item);return;}
                if(!ShopCheckout.TrustedUrl(reply.url))throw new InvalidOperationException(Phrase.ShopOrderFailed);
                ShowShopItem(item);Application.OpenURL(reply.url);key=null;
            }catch(Exception error){
                shopOperationWorking=false;
                // The error is shown only while the wallet page is still open.
                if(this!=null&&IsOpen&&Page==walletPage)ShowShopItem(item,error.Message);
            }finally{
                shopOperationWorking=false;
                // dialogWorking is cleared only for the same dialog, so a newer dialog's flag is
                // left alone.
                if(this!=null&&dialogSurface==surface)dialogWorking=false;
            }
        }
        async void FindTeamMatch(bool cup, int size)
        {
            var service=PartyService.Instance;
            if(service==null)return;
            if(AccountRequired){RequireAccount();return;}
            // The request is started before the room page is shown, so the page appears while
            // matchmaking runs.
            var request=service.FindTeamMatch(cup,size);
            ShowRoot(MenuPage.Room);
            string failure=await request;
            if(this==null||!IsOpen)return;
            // If matchmaking is no longer active the menu falls back to Play; otherwise an open
            // Room page is rebuilt.
            if(!service.MatchmakingActive)ShowRoot(MenuPage.Play);
            else if(Page==MenuPage.Room)BuildPage();
            if(!string.IsNullOrEmpty(failure)){subtitle.text=failure;subtitle.gameObject.SetActive(true);}
        }
        IEnumerator<object> CancelUpdate(GameObject surfaceAtStart,GameUpdater updater,Text status,RectTransform fill,Button cancel)
        {
            while(updater.Busy)
            {
                // Closing or replacing the dialog cancels the update and ends the loop.
                if(surfaceAtStart==null||dialogSurface!=surfaceAtStart){updater.Cancel();yield break;}
                status.text=UpdateProgressText(updater.Stage,updater.Progress);
                // The bar is 776 wide at full. During download it scales with progress, so 0.25
                // gives 194; other stages draw it full.
                fill.sizeDelta=new Vector2(776f*(updater.Stage==GameUpdateStage.Downloading?updater.Progress:1f),8f);
                cancel.interactable=updater.CanCancel;
                // While the updater cannot be cancelled, the dialog is flagged as working.
                dialogWorking=!updater.CanCancel;
                yield return null;
            }
            // Only the cancelled and failed outcomes are handled when the same dialog is still
            // showing.
            if(surfaceAtStart==null||dialogSurface!=surfaceAtStart)yield break;
            if(updater.Stage==GameUpdateStage.Cancelled)CloseDialog();
            else if(updater.Stage==GameUpdateStage.Failed)ShowUpdateFailure(updater.Error);
        }
        IEnumerator<object> DownloadPrivateBuild(PublishedGameRelease release)
        {
            // Clears any public release pending a retry.
            retryPublicRelease=null;
            var context=PlayFabAccount.Instance.Context;
            string player=PlayFabAccount.Instance.PlayerId;
            var overlay=BeginDialog(Phrase.UpdateTitle,Phrase.UpdatePrivateConfirm,null,840,340);
            DialogButton(overlay,Phrase.DialogClose,Phrase.DialogCancel,32,230,776,CloseDialog);
            var surface=dialogSurface;
            using(var request=PrivateRequest(Phrase.UpdatePrivateEndpoint,release.id,context.ClientSessionTicket))
            {
                yield return request.SendWebRequest();
                // The response is dropped if the dialog closed or was replaced, or if the account
                // or player changed during the request.
                if(!DialogOpen||dialogSurface!=surface||PlayFabAccount.Instance.Context!=context||PlayFabAccount.Instance.PlayerId!=player)yield break;
                // A failed request or malformed JSON leaves the download null, which the next
                // check rejects.
                PrivateDownload private_=null;if(request.result==UnityWebRequest.Result.Success){try{private_=JsonUtility.FromJson<PrivateDownload>(request.downloadHandler.text);}catch(ArgumentException){}}
                var expected=GameUpdatePlan.Artifact(release,Application.platform==RuntimePlatform.WindowsPlayer);var actual=GameUpdatePlan.Artifact(private_?.release,Application.platform==RuntimePlatform.WindowsPlayer);
                // Requires the same release id and version, a platform artifact whose sha256 and
                // byte size match the published release, and a URL accepted by DownloadUrl.
                if(private_==null||private_.release?.id!=release.id||private_.release.version!=release.version||actual==null||expected==null||actual.sha256!=expected.sha256||actual.bytes!=expected.bytes||!PrivateBuildUpdate.DownloadUrl(private_.url,private_.release,Application.platform==RuntimePlatform.WindowsPlayer))
                {ShowUpdateFailure(Phrase.UpdateVerificationFailed);yield break;}
                // Physics, wizard settings and PlayerPrefs are written out before the update
                // begins.
                world.Physics.Flush();world.LocalWizard.view.Settings.Save();PlayerPrefs.Save();
                GameUpdater.Instance.BeginPrivate(private_.release,private_.url);
                ShowUpdateProgress(GameUpdater.Instance);
            }
        }
    }
}
