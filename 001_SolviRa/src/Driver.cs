/*
 * Runs each frame to keep network work tied to the current player credential. A change of
 * credential bumps the generation counter, cancels coroutines and the live request, and resets the
 * schedules and panels. It then ticks the other panels and may start one shop fetch. If the clan
 * panel is shown, it may start a clan fetch and returns before any quests work. Otherwise it
 * starts a quests Fetch when the menu is open, nothing is busy and the schedule allows. Every
 * fetch captures the generation and the credential, so a reply for an old session is dropped.
 */
using System.Collections;
using UnityEngine;

namespace SolviRa
{
    // The persistent driver: it follows the player's credential, ticks the other panels and runs
    // one quests request at a time on the shared schedule.
    public sealed class Driver : MonoBehaviour
    {
        private const string QuestsUrl = "https://quests.example/api/game/quests";

        private float leaseUntil;
        /// <summary>
        /// Holds the single live quests request so CancelRequest can dispose it.
        /// </summary>
        private WWW activeRequest;
        /// <summary>
        /// Fetches compare their captured value with this to tell whether their results still
        /// belong to the current session.
        /// </summary>
        private int generation;
        /// <summary>
        /// The previous frame's visibility, used to react only on the frame a view opens.
        /// </summary>
        private bool clanViewShown;
        private bool shopShown;
        private string session = "";
        private string ticket = "";
        private readonly RequestSchedule schedule = new RequestSchedule();

        private void Update()
        {
            var current = Menu.Credential();
            if (current != session)
            {
                generation++;
                CancelRequest();
                session = current;
                ticket = "";
                leaseUntil = 0f;
                // A reset schedule sets Next and Earliest to 0, so the new credential's first
                // fetch goes out promptly.
                schedule.Reset();
                // Busy is cleared here because the stopped Fetch's finally only clears it when its
                // epoch still equals generation, and generation has just moved on.
                Menu.Busy = false;
                Menu.Reset();
                Clan.Reset();
                Shop.Reset();
            }
            ClanSync.Tick(Time.realtimeSinceStartup, Menu.InMenu);
            ArmCatalog.Heal(Time.realtimeSinceStartup, Menu.InMenu);
            Shop.KbPump(Time.realtimeSinceStartup);
            Shop.Settle(Menu.InMenu);
            ArmAnim.Tick(Time.realtimeSinceStartup, Menu.InMenu);
            var clanView = Menu.InMenu && Menu.Selected;
            // Runs once on the frame the clan view appears, not on every frame it stays open.
            if (clanView && !clanViewShown) Clan.Stale(10f);
            clanViewShown = clanView;
            var shopView = Shop.Visible;
            if (shopView && !shopShown) Shop.Stale(10f);
            shopShown = shopView;
            if (shopView && !Shop.Busy && session.Length == 32
                && Shop.Schedule.Ready(Time.realtimeSinceStartup, Shop.Refresh, true))
            {
                Shop.Refresh = false;
                Shop.Busy = true;
                Shop.Schedule.Start(Time.realtimeSinceStartup);
                // The captured epoch and credential let the lambda report the fetch as outdated
                // once either changes.
                var shopEpoch = generation;
                var shopCredential = session;
                StartCoroutine(Shop.Fetch(shopCredential,
                    () => shopEpoch != generation || shopCredential != Menu.Credential()));
            }
            // While the clan panel is shown, this branch always returns, so no quests request
            // starts that frame.
            if (Clan.Shown)
            {
                var now = Time.realtimeSinceStartup;
                if (!Menu.InMenu || Clan.Busy || session.Length != 32
                    || !Clan.Schedule.Ready(now, Clan.Refresh, Menu.Selected)) return;
                Clan.Refresh = false;
                Clan.Busy = true;
                Clan.Schedule.Start(now);
                var epoch = generation;
                var credential = session;
                StartCoroutine(Clan.Fetch(credential,
                    () => epoch != generation || credential != Menu.Credential()));
                return;
            }
            if (!Menu.InMenu || Menu.Busy || session.Length != 32
                || !schedule.Ready(Time.realtimeSinceStartup, Menu.Refresh, Menu.Selected)) return;
            Menu.Refresh = false;
            Menu.Busy = true;
            // Start marks the schedule in flight and holds off any other start for one second.
            schedule.Start(Time.realtimeSinceStartup);
            StartCoroutine(Fetch(session, generation, Menu.CaptureRequest()));
        }

        private IEnumerator Fetch(string credential, int epoch, Request request)
        {
            var success = false;
            try
            {
                var form = new WWWForm();
                form.AddField("ccid", credential);
                form.AddField("request", JsonUtility.ToJson(new AccountRequest(request)));
                WWW www = null;
                try
                {
                    // A constructor failure is swallowed and leaves www null, which is reported as
                    // "network".
                    activeRequest = www = new WWW(QuestsUrl, form);
                }
                catch
                {
                }
                if (www == null)
                {
                    Menu.FailResponse("network", request);
                    // Leaving here still runs the outer finally, which records a failure on the
                    // schedule.
                    yield break;
                }
                var reply = "";
                var started = Time.realtimeSinceStartup;
                try
                {
                    while (!www.isDone && Time.realtimeSinceStartup - started < 12f) yield return null;
                    if (www.isDone) reply = Reply(www);
                }
                finally
                {
                    // Disposes the request whether it finished or timed out.
                    Release(www);
                }
                // Drops results for an outdated session without reporting anything.
                if (epoch != generation || credential != Menu.Credential()) yield break;
                State state = null;
                try
                {
                    // Oversized replies and any parse or binding exception leave state null, which
                    // is then treated as "network".
                    if (reply.Length <= 32768) state = NativeResponse.ReadState(reply);
                }
                catch
                {
                }
                if (state == null || !state.result)
                {
                    var error = state == null ? "network" : state.error;
                    // An access_denied reply also clears the ticket and lease.
                    if (error == "access_denied")
                    {
                        ticket = "";
                        leaseUntil = 0f;
                    }
                    Menu.FailResponse(error, request);
                    yield break;
                }
                try
                {
                    // If Receive throws, the reply counts as invalid_response and success stays
                    // false.
                    Menu.Receive(state, request);
                    success = true;
                }
                catch
                {
                    Menu.FailResponse("invalid_response", request);
                }
            }
            finally
            {
                // Only a fetch from the current generation may touch Busy and the schedule; after
                // a credential change they belong to the new session.
                if (epoch == generation)
                {
                    Menu.Busy = false;
                    // After a success the next fetch comes in 30 s. Failures back off 1, 2, 4, 8
                    // and 16 s, then stay at 30 s.
                    schedule.Finish(Time.realtimeSinceStartup, success);
                }
            }
        }

        /// <summary>
        /// Reading text can throw, so any exception becomes an empty reply.
        /// </summary>
        private static string Reply(WWW www)
        {
            try
            {
                return www.text ?? "";
            }
            catch
            {
                return "";
            }
        }

        private void Release(WWW request)
        {
            // Clears the field only if it still points at this request, so a newer request is
            // never lost.
            if (ReferenceEquals(activeRequest, request)) activeRequest = null;
            request.Dispose();
        }

        private void CancelRequest()
        {
            StopAllCoroutines();
            if (activeRequest != null)
            {
                activeRequest.Dispose();
                activeRequest = null;
            }
        }

        private void OnDestroy()
        {
            // Moving generation on stops any pending finally from touching Busy or the schedule,
            // so Busy is cleared here directly.
            generation++;
            CancelRequest();
            Menu.Busy = false;
        }
    }
}
