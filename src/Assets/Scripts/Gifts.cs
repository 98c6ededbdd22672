/*
 * Fetches the player's gift list and marks gifts as read by POSTing JSON to the game server,
 * authenticated with the signed-in PlayFab session ticket. List and Read both go through Request,
 * which sends the body, polls until done while capping the download, and returns the response
 * text. List then parses the text and bounds-checks every gift before returning it. Every failure
 * surfaces as an IOException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using Torrinex;

namespace Torrinex
{
public static class PlayerGifts
{
    public static async Task<PlayerGift[]> List()
    {
        string response = await Request(Torrinex.Server.ListGiftsRoute, new GiftReadRequest());
        var list = JsonUtility.FromJson<PlayerGiftList>(response);
        // A missing array or more than 100 gifts rejects the whole response rather than returning
        // part of it.
        if (list?.gifts == null || list.gifts.Length > 100)
            throw new System.IO.IOException(Words.E004);
        foreach (var gift in list.gifts)
        {
            // Each gift needs an id of 1–64 characters and a name of 1–160; a null message passes,
            // otherwise it may hold at most 400. One bad entry fails the whole list.
            if (gift == null || string.IsNullOrEmpty(gift.id) || gift.id.Length > 64
                || string.IsNullOrEmpty(gift.name) || gift.name.Length > 160
                || (gift.message?.Length ?? 0) > 400)
                throw new System.IO.IOException(Words.E005);
        }
        return list.gifts;
    }

    public static async Task Read(string id)
    {
        await Request(Torrinex.Server.ReadGiftRoute, new GiftReadRequest { id = id });
    }

    private static async Task<string> Request(string route, object body)
    {
        var account = PlayFabAccount.Instance;
        // The revision is taken before sending, so a sign-in change during the awaits below is
        // caught at the end and the response is discarded.
        int revision = account.Revision;
        if (!account.SignedIn)
            throw new System.IO.IOException(Words.F07);
        using (var request = new UnityEngine.Networking.UnityWebRequest(Torrinex.Server.BaseUrl + route, UnityEngine.Networking.UnityWebRequest.kHttpVerbPOST))
        {
            request.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(
                System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)));
            request.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
            request.timeout = 15;
            request.SetRequestHeader(Torrinex.Server.ContentType, Torrinex.Server.JsonContentType);
            request.SetRequestHeader(Torrinex.Server.PlayFabTicketHeader, account.Context.ClientSessionTicket);
            var operation = request.SendWebRequest();
            // Polling with Task.Yield lets the 262144-byte cap be enforced mid-transfer by
            // aborting the request.
            while (!operation.isDone)
            {
                if (request.downloadedBytes > 262144ul)
                {
                    request.Abort();
                    throw new System.IO.IOException(Words.E007);
                }
                await Task.Yield();
            }
            if (account.Revision != revision)
                throw new System.IO.IOException(Words.F11);
            // The size is checked again because the last bytes can arrive between the final poll
            // and isDone.
            if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success
                || request.downloadedBytes > 262144ul)
                throw new System.IO.IOException(Words.E008);
            return request.downloadHandler.text;
        }
    }
}
}
