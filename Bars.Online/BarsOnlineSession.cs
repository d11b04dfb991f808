/*
 * Keeps one player's online session. A join signs in, loads the account's profile, friends, story,
 * personality and days, may pause at Naming for a name, then polls a match ticket and loads the
 * live Game that later commands read and replace. Commands first check the choice against the last
 * Game and refuse locally through Receipt and ErrorCode; otherwise they call the client and store
 * the server's answer. Most commands bump commandEdges before and after their request, so a
 * Refresh that overlapped one drops its older result. Session-ending codes go through End, which
 * clears Player, Ticket and Game. A join must finish before most commands work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bars.Online {
    /// <summary>
    /// Single-use. JoinWith refuses unless Stage is Start, and no member here sets Stage back to
    /// Start, so each join needs a new instance. The UI reads the public state, and every property
    /// with a private setter changes only through the methods below.
    /// </summary>
    public sealed class BarsOnlineSession {
        /// <summary>
        /// Every server request goes through this client, and the constructor rejects null.
        /// </summary>
        private readonly BarsOnlineClient client;
        /// <summary>
        /// Only Countdown reads this. It passes the current value to BarsDecisionWindow.Display on
        /// every read, so the countdown follows whatever time source the caller supplied.
        /// </summary>
        private readonly Func<long> clock;
        /// <summary>
        /// Makes request ids from a prefix. The default gives the prefix, an underscore and a
        /// 32-digit hex Guid. Meals, actions and walks each get a fresh id per call, while Interact
        /// reuses one id across its retry.
        /// </summary>
        private readonly Func<string, string> newId;
        /// <summary>
        /// Waits between retries in LoadProfileAttempts and SyncCharacter. A cancelled token makes
        /// the default Task.Delay throw TaskCanceledException. Neither retry loop catches that, so
        /// cancellation ends the retries at once.
        /// </summary>
        private readonly Func<int, CancellationToken, Task> delay;
        /// <summary>
        /// Counts command boundaries: most commands increment it once before sending and once in
        /// finally. Refresh takes a snapshot before its request and drops the response if the count
        /// changed. Example: the snapshot is 6, a walk starts (7) and ends (8) while the poll is
        /// out, and since 8 ≠ 6 the older poll cannot overwrite the walk's Game. It is written with
        /// Interlocked and read with Volatile so a refresh on another thread sees the bumps.
        /// </summary>
        private int commandEdges;
        /// <summary>
        /// Caps the GetTicket calls EnterInstitution makes after CreateTicket. The loop has no wait
        /// between polls, so up to 21 requests go out back to back before it gives up.
        /// </summary>
        public const int MaxTicketPolls = 20;
        /// <summary>
        /// Nothing here schedules with this value. RefreshDelayMillis exposes it, along with
        /// CompleteRefreshMillis, so the caller's refresh loop can slow down once the match status
        /// is "complete".
        /// </summary>
        public const long LiveRefreshMillis = 1250L;
        public const long CompleteRefreshMillis = 2000L;
        /// <summary>
        /// Receipt for a walk refused with any WalkRefreshCodes code. Walk sets it before reloading
        /// Game, so the text stands even if that reload fails.
        /// </summary>
        public const string RoomChangedWhileWalking =
            "The room changed before your walk was accepted. The blueprint has been refreshed; choose the destination or person again.";
        /// <summary>
        /// Shared refusal for SendMail, ReadMail and AnswerMoneyRequest when Mail is null or says
        /// an account is required.
        /// </summary>
        public const string MailNeedsAccount =
            "Player mail is not open yet: read the institution again.";
        /// <summary>
        /// Shared refusal for RegisterReminders when DeviceToken yields nothing, and for
        /// TestReminder and ForgetReminders while no token has been registered.
        /// </summary>
        public const string RemindersNeedDevice =
            "This device gives no notification token, so no reminders are registered.";
        /// <summary>
        /// JoinWith sets Joining, Naming or Disconnected; EnterInstitution sets Waiting and
        /// Playing; End and CloseEstate set Disconnected. RequirePlaying gates almost every command
        /// on Playing.
        /// </summary>
        public BarsOnlineStage Stage { get; private set; }
        /// <summary>
        /// The signed-in session; every request carries its accessToken. JoinWith sets it, and End
        /// and CloseEstate clear it to null.
        /// </summary>
        public BarsPlayerSession Player { get; private set; }
        /// <summary>
        /// The matchmaking ticket, from which MatchId is read. Transfer replaces it with a locally
        /// built ticket that points at the target institution.
        /// </summary>
        public BarsMatchTicket Ticket { get; private set; }
        /// <summary>
        /// The last live summary from the server, which command validation reads. Most successful
        /// commands replace it wholesale. SetAssignment, Buy, Equip, the organization actions,
        /// PostGreenLight and SyncCharacter instead patch single members of the existing object.
        /// </summary>
        public BarsLiveGameSummary Game { get; private set; }

        /// <summary>
        /// True whenever any path has written a message to ConnectionError, including the refusals
        /// several commands report there. Each command clears it before sending, and a successful
        /// Refresh clears it too.
        /// </summary>
        public bool ServerDisconnected { get { return ConnectionError != ""; } }

        // True once the server ended the session itself — the account was signed
        // out elsewhere, the session expired, or there is no account at all.
        // Distinct from ServerDisconnected so the app returns to the sign-in
        // screen rather than offering a Reconnect it cannot complete.
        public bool SessionEnded { get; private set; }

        // Live rooms refresh quickly; completed rooms are observed more slowly.
        public long RefreshDelayMillis {
            // A missing Game or any status other than "complete" gives 1250; only "complete" gives
            // 2000.
            get { return Game?.status == "complete" ? CompleteRefreshMillis : LiveRefreshMillis; }
        }

        /// <summary>
        /// Only a successful Walk sets this, and nothing clears it, so after a refused walk it
        /// still holds the previous one.
        /// </summary>
        public BarsRoomWalkReceipt LastWalk { get; private set; }
        public BarsRoomReactionReceipt LastReaction { get; private set; }
        /// <summary>
        /// Interact sets this as soon as RunBarsOperation answers, before the follow-up
        /// InteractBarsRoom call. It therefore holds the fight result even when that second call
        /// fails.
        /// </summary>
        public BarsOperationResult LastOperation { get; private set; }
        /// <summary>
        /// The resident.id that the operation in LastOperation was aimed at; set alongside it.
        /// </summary>
        public string LastOperationResidentId { get; private set; }
        /// <summary>
        /// Set only on Interact's success path, including the resolution CompletedCombatWithoutLink
        /// builds locally.
        /// </summary>
        public BarsRoomActionResolution LastInteraction { get; private set; }
        /// <summary>
        /// Set only by a successful Respond.
        /// </summary>
        public BarsInteractionIncident LastIncidentResponse { get; private set; }

        /// <summary>
        /// Maps a reaction refusal code to follow-up text. Null or any unlisted code falls to the
        /// default line. Nothing in this class calls it.
        /// </summary>
        public static string ReactionRefusalFollowUp(string code) {
            switch (code) {
                case "reaction_window_closed":
                    return "The two-minute window closed. Nothing changed.";
                case "room_event_superseded":
                    return "A newer incident replaced that one. Look at the room again.";
                case "already_reacted":
                    return "You already answered this incident.";
                default:
                    return "Nothing changed. Refresh the room before trying again.";
            }
        }

        /// <summary>
        /// The player-facing line for the latest outcome. Local refusals, server refusals and
        /// successes all overwrite it. Some failure paths write ConnectionError instead and leave
        /// this as it was.
        /// </summary>
        public string Receipt { get; private set; } = "";
        /// <summary>
        /// Empty after a success. Otherwise it holds a server code from BarsOnlineException.code or
        /// a local code such as "action_not_offered". Refresh leaves it alone except through End.
        /// </summary>
        public string ErrorCode { get; private set; } = "";
        public string ConnectionError { get; private set; } = "";
        /// <summary>
        /// Ends tests failure.code against this list by exact, case-sensitive match. A hit sends
        /// the failure through End instead of ordinary refusal handling.
        /// </summary>
        public static readonly string[] SessionEndingCodes = {
            "authentication_required", "invalid_session", "session_expired",
            "account_required"
        };
        /// <summary>
        /// Codes meaning the room moved under a walk. Walk answers them with
        /// RoomChangedWhileWalking and a reload instead of the server's own message.
        /// </summary>
        private static readonly string[] WalkRefreshCodes = {
            "version_conflict", "room_revision_conflict", "resident_not_nearby"
        };
        /// <summary>
        /// Codes after which React reloads Game, since the incident it answered may no longer be
        /// the open one.
        /// </summary>
        private static readonly string[] ReactionRefreshCodes = {
            "room_event_superseded", "reaction_window_closed", "version_conflict"
        };
        // Words that can be sent back in a response. Anything else is refused
        // without a round trip.
        public static readonly string[] InteractionResponses = {
            "accept", "refuse", "counter", "report"
        };
        /// <summary>
        /// Sent only as the third argument of this server's CreateAccountSession in JoinSelfHosted,
        /// so it must be set before that join starts. JoinWithAccount never passes it.
        /// </summary>
        public string ServerPassword { get; set; } = "";

        /// <summary>
        /// LoadProfileAttempts sets this once every attempt has failed without a session-ending
        /// code. Each load and each JoinWith clears it first.
        /// </summary>
        public string CharacterProfileError { get; private set; } = "";
        public string FriendsError { get; private set; } = "";
        public string FriendNotice { get; private set; } = "";
        /// <summary>
        /// LivedError, DaysError and PersonalityError follow one pattern. The loader clears its
        /// field, then on a non-ending failure stores the message, or a default, plus a Tap hint;
        /// the matching state stays unchanged.
        /// </summary>
        public string LivedError { get; private set; } = "";
        public string DaysError { get; private set; } = "";
        public string PersonalityError { get; private set; } = "";
        public string QuizError { get; private set; } = "";
        public string OffersError { get; private set; } = "";
        /// <summary>
        /// Holds the reason a reminder registration failed, or the summary of a test reminder.
        /// ForgetReminders clears it.
        /// </summary>
        public string ReminderSummary { get; private set; } = "";
        /// <summary>
        /// The token last registered with the server. It is null until a registration succeeds and
        /// again after ForgetReminders. TestReminder and ForgetReminders refuse while it is null.
        /// </summary>
        private string registeredToken;
        /// <summary>
        /// With 500 ms per step, LoadProfileAttempts waits 500 ms after the first failure and 1000
        /// ms after the second, then stops after the third: at most 1500 ms of waiting.
        /// </summary>
        public const int ProfileLoadAttempts = 3;
        public const int ProfileRetryMillis = 500;
        /// <summary>
        /// SyncCharacter's backoff grows the same way: 750 ms, then 1500 ms, between its three
        /// attempts.
        /// </summary>
        public const int CharacterSyncAttempts = 3;
        public const int CharacterSyncRetryMillis = 750;
        /// <summary>
        /// Message of the 409 "server_without_accounts" failure that JoinSelfHosted raises when the
        /// server's health reports no serverId.
        /// </summary>
        public const string ServerWithoutAccounts =
            "This server is older than accounts and cannot be joined. Its host needs the current Bars or Badge server.";
        /// <summary>
        /// Receipt when a join stops at Naming because the profile has no name and no valid preset
        /// was given.
        /// </summary>
        public const string NamingPrompt =
            "Choose your character's name. It is your name in every online prison, and it does not change.";
        public const string Joined = "You are in the institution.";
        /// <summary>
        /// The two action types FixtureAction accepts. Anything else is refused locally with
        /// "property_action_unsupported".
        /// </summary>
        public const string InspectFixture = "inspect-fixture";
        public const string TamperFixture = "tamper-fixture";
        /// <summary>
        /// The role kept while a join waits at Naming. SetCharacterName enters with it, then resets
        /// it to empty.
        /// </summary>
        private string pendingRole = "";
        /// <summary>
        /// The only reward amounts PostGreenLight accepts. Any other value, 0 included, is refused
        /// before any request.
        /// </summary>
        public static readonly int[] GreenLightRewards = { 25, 50, 100, 250 };

        /// <summary>
        /// client and clock are required and throw ArgumentNullException when null. newId falls
        /// back to a Guid-based id and delay to Task.Delay.
        /// </summary>
        public BarsOnlineSession(
            BarsOnlineClient client,
            Func<long> clock,
            Func<string, string> newId = null,
            Func<int, CancellationToken, Task> delay = null) {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            // Example default id: "walk_" followed by 32 hex digits, with no dashes because of the
            // "N" format.
            this.newId = newId ?? (prefix => prefix + "_" + Guid.NewGuid().ToString("N"));
            this.delay = delay ?? ((millis, cancel) => Task.Delay(millis, cancel));
        }

        /// <summary>
        /// Exposes the same client instance the session sends through.
        /// </summary>
        public BarsOnlineClient Client { get { return client; } }

        // Nil until the account's profile is on the server; the client must
        // show the reason rather than guess offline.
        public BarsGlobalCharacterProfile CharacterProfile { get; private set; }

        // The identity this institution has on record.
        public BarsOnlineCharacter SavedCharacter { get; private set; }

        // Applied once per institution, however many times the screen
        // redraws it.
        public bool CharacterApplied { get; private set; }

        // True once this server has made the player an account of its own.
        public bool HasAccount { get { return !string.IsNullOrEmpty(Player?.profileId); } }

        /// <summary>
        /// Null until a friends load succeeds. FriendListed refuses every friend command while it
        /// is null, and RetryFriends refuses once it is set.
        /// </summary>
        public BarsFriendsSnapshot Friends { get; private set; }

        // The story so far, from the server: read on arrival. Nil until the
        // account's story is loaded.
        public BarsLivedState Lived { get; private set; }

        // The game day in this institution, from the server: read once per
        // arrival. Nil until the routine is loaded.
        public BarsDaysState Days { get; private set; }

        // Nil until the personality is loaded.
        public BarsPersonalityState Personality { get; private set; }
        /// <summary>
        /// Tracks whether the last personality read, answer or base choice succeeded, separately
        /// from what Personality holds. A failed reload sets it false but keeps the old
        /// Personality.
        /// </summary>
        public bool PersonalityLoaded { get; private set; }
        /// <summary>
        /// Filled by LoadQuiz; a failed load keeps the previous value and writes QuizError.
        /// </summary>
        public BarsPersonalityQuiz Quiz { get; private set; }
        /// <summary>
        /// Filled by LoadOffers. ChooseBase refuses unless the chosen seed is among these offers.
        /// </summary>
        public BarsPersonalityOffers Offers { get; private set; }

        // The save in hand between the questions and the chosen base. The client
        // keeps it only while the player is sitting with this step.
        public string CharacterDocumentJson { get; private set; }

        /// <summary>
        /// Read through Game, so it is null whenever Game is and changes each time Game is
        /// replaced.
        /// </summary>
        public BarsMailState Mail { get { return Game?.mail; } }
        /// <summary>
        /// The message returned by the most recent successful mail command.
        /// </summary>
        public BarsMailMessage LastMail { get; private set; }
        /// <summary>
        /// What the server last said about reminders: registration and test results set it, and
        /// ForgetReminders clears it.
        /// </summary>
        public bool RemindersConfigured { get; private set; }

        /// <summary>
        /// Null until the ticket carries a match. Transfer points it at the target by replacing
        /// Ticket.
        /// </summary>
        public string MatchId { get { return Ticket?.match?.id; } }
        /// <summary>
        /// Recomputed on every read from Game.decisionWindow and the clock, so it counts down
        /// without a new Game. It is null before a game exists.
        /// </summary>
        public BarsDecisionWindowDisplay Countdown =>
            Game == null ? null : BarsDecisionWindow.Display(Game.decisionWindow, clock());
        /// <summary>
        /// Reads mealRequirement.required straight from the raw JSON. A missing Game, object or
        /// member gives false.
        /// </summary>
        public bool MealOwed => Game?.raw.OptObject("mealRequirement")?.OptBoolean("required", false) ?? false;
        /// <summary>
        /// True only while Playing, with at least one action offered and nothing filed yet in this
        /// decision window.
        /// </summary>
        public bool CanFileAction =>
            Stage == BarsOnlineStage.Playing && Game != null &&
            !Game.decisionWindow.actedThisWindow && Game.actions.Length > 0;

        /// <summary>
        /// Signs in to this server directly with the identity token. The preset is known before the
        /// session is made.
        /// </summary>
        public Task JoinWithAccount(
            string identityAccessToken,
            string platform,
            string role,
            BarsOnlineCharacter preset = null,
            CancellationToken cancel = default) =>
            JoinWith(
                () => client.CreateAccountSession(identityAccessToken, platform, cancel),
                role,
                cancel,
                preset);

        // Join the player's body, on any server. `ours` is the world account:
        // it holds the name, and must already hold an upstream identity. This
        // server makes its own account, proven by a join pass from ours.
        // Pointing at a server that predates accounts makes no account at all,
        // so it is refused before either is made.
        public Task JoinSelfHosted(
            BarsOnlineClient ours,
            string identityAccessToken,
            string platform,
            string role,
            BarsOnlineCharacter preset = null,
            CancellationToken cancel = default)
        {
            // Checked before JoinWith runs and outside any task, so a null ours throws straight to
            // the caller and leaves Stage untouched.
            if (ours == null) {
                throw new ArgumentNullException(nameof(ours));
            }
            // A server that makes no account is refused before anything about
            // this player is sent to it.
            BarsOnlineCharacter named = preset;
            // The preset passed to this method is not used directly. presetAfterSession returns
            // named, which the lambda below may replace with the name already fixed on ours.
            return JoinWith(
                async () => {
                    // Health is asked first, so a server without accounts is refused before the
                    // identity token or anything else about the player goes out.
                    var health = await client.GetServerHealth(cancel).ConfigureAwait(false);
                    // The exception is thrown inside makeSession, so JoinWith's catch turns it
                    // into Receipt and ErrorCode. With Player still null, the stage becomes
                    // Disconnected.
                    if (string.IsNullOrEmpty(health.serverId)) {
                        throw new BarsOnlineException(
                            "server_without_accounts", ServerWithoutAccounts, 409, null);
                    }
                    // Signs in to the world account first, because its token is needed for both
                    // the name lookup and the join pass.
                    var signedIn = await ours.CreateAccountSession(
                        identityAccessToken,
                        platform,
                        cancel).ConfigureAwait(false);
                    // Only a name that ours has already fixed replaces the preset. The replacement
                    // character carries the name alone and no other preset fields.
                    var ours_name = await ours.GetBarsCharacterProfile(
                        signedIn.accessToken,
                        cancel).ConfigureAwait(false);
                    if (ours_name.nameSet) {
                        named = new BarsOnlineCharacter {
                            characterName = ours_name.characterName
                        };
                    }
                    // The pass names this server by its serverId and BaseUrl.
                    var pass = await ours.CreateJoinPass(
                        signedIn.accessToken,
                        health.serverId,
                        client.BaseUrl,
                        cancel).ConfigureAwait(false);
                    // This server's own account is made from the pass, so the returned session
                    // belongs to this server, not to ours.
                    return await client.CreateAccountSession(
                        pass.pass,
                        platform,
                        ServerPassword,
                        cancel).ConfigureAwait(false);
                },
                role,
                cancel,
                preset: null,
                presetAfterSession: () => named);
        }

        /// <summary>
        /// Shared by both joins. It checks stage and role, resets per-join state, makes the
        /// session, loads account data, then either stops at Naming or enters the institution. A
        /// BarsOnlineException is caught and reported; other exceptions propagate with Stage
        /// wherever it had reached.
        /// </summary>
        private async Task JoinWith(
            Func<Task<BarsPlayerSession>> makeSession,
            string role,
            CancellationToken cancel,
            BarsOnlineCharacter preset = null,
            Func<BarsOnlineCharacter> presetAfterSession = null)
        {
            // A second join on the same instance, even after a failed one, fails here before any
            // request.
            if (Stage != BarsOnlineStage.Start) {
                throw new InvalidOperationException("This session has already joined.");
            }
            // The match is exact and case-sensitive, so "inmate" is rejected. This fails before
            // Stage changes.
            if (role != "Inmate" && role != "Officer") {
                throw new ArgumentException("Choose Inmate or Officer.");
            }
            // Stage moves to Joining first, then per-join results are reset so nothing earlier
            // shows while loading. Player, Ticket and Game are not reset here.
            Stage = BarsOnlineStage.Joining;
            SessionEnded = false;
            ConnectionError = "";
            ErrorCode = "";
            CharacterProfile = null;
            CharacterProfileError = "";
            CharacterApplied = false;
            SavedCharacter = null;
            Friends = null;
            FriendsError = "";
            FriendNotice = "";
            Lived = null;
            LivedError = "";
            Days = null;
            DaysError = "";
            Personality = null;
            PersonalityLoaded = false;
            PersonalityError = "";
            Quiz = null;
            QuizError = "";
            Offers = null;
            OffersError = "";
            try {
                // The session comes from whichever join called this: a direct account session, or
                // the self-hosted pass exchange.
                Player = await makeSession().ConfigureAwait(false);
                // The session is made first; the preset is read only after it.
                if (presetAfterSession != null) {
                    // Read only now because JoinSelfHosted decides the name while it makes the
                    // session.
                    preset = presetAfterSession();
                }
                // A session without a profileId counts as no account. The "account_required" code
                // is session-ending, so the catch below routes it through End.
                if (!HasAccount) {
                    throw new BarsOnlineException(
                        "account_required",
                        "The server did not sign you in with your account.",
                        403,
                        null);
                }
                // Only a session-ending code escapes the retries. Any other failure leaves
                // CharacterProfile null, and the join goes on, skips both naming branches below
                // and enters the institution.
                await LoadProfileAttempts(cancel).ConfigureAwait(false);
                // Each loader stores its own ordinary failure and rethrows session-ending ones,
                // which reach the catch below. The first loader to hit such a code ends the join.
                await LoadFriendsOnce(cancel).ConfigureAwait(false);
                await LoadLivedOnce(cancel).ConfigureAwait(false);
                await LoadPersonalityOnce(cancel).ConfigureAwait(false);
                // Read once per arrival, never from inside a refresh loop.
                await LoadDaysOnce(cancel).ConfigureAwait(false);
                // Only where this device offers a token.
                if (!string.IsNullOrEmpty(DeviceToken?.Invoke())) {
                    // RegisterRemindersOnce catches every BarsOnlineException, session-ending ones
                    // included, so reminders never stop the join.
                    await RegisterRemindersOnce(cancel).ConfigureAwait(false);
                }
                // A carried name must be taken before entering: the player takes
                // one by the same exchange that names a new character.
                if (CharacterProfile != null &&
                    CharacterProfile.nameSet &&
                    CharacterProfile.carriedNames.Length > 0) {
                    // A named profile with carried names waits at Naming. Example: carried names
                    // Ash and Vale give "... Take one of these names: Ash, Vale." SetCharacterName
                    // accepts any of them even though nameSet is true.
                    pendingRole = role;
                    Stage = BarsOnlineStage.Naming;
                    Receipt = "Your last character escaped, and the name carries on. Take one of these names: " +
                        string.Join(", ", CharacterProfile.carriedNames) + ".";
                    return;
                }
                if (CharacterProfile != null &&
                    !CharacterProfile.nameSet) {
                    // An unnamed profile is named from a valid preset without asking; otherwise
                    // the join pauses for the player to type a name.
                    if (preset != null && BarsCharacterNames.IsValidGlobal(preset.characterName)) {
                        // The profile the server returns replaces the local one, so later checks
                        // see nameSet as the server now has it.
                        CharacterProfile = await client.UpdateBarsCharacterProfile(
                            Player.accessToken,
                            preset.characterName,
                            cancel).ConfigureAwait(false);
                    } else {
                        // The role is kept for SetCharacterName, which calls EnterInstitution once
                        // the name is saved.
                        pendingRole = role;
                        Stage = BarsOnlineStage.Naming;
                        Receipt = NamingPrompt;
                        return;
                    }
                }
                // Reached with a named profile, or with no profile loaded at all.
                await EnterInstitution(role, cancel).ConfigureAwait(false);
            } catch (BarsOnlineException failure) {
                // Refused either ends the session or records the code and message, using
                // decision-window copy where one exists.
                Refused(failure);
                // A failure after the ticket exists, such as GetLiveGame refusing once a match was
                // found, leaves Stage at Waiting. With no Player or no Ticket the stage becomes
                // Disconnected, which End has already set on ending codes.
                if (Player == null || Ticket == null) {
                    Stage = BarsOnlineStage.Disconnected;
                }
            }
        }

        /// <summary>
        /// Creates a ticket for the role and polls it until a match appears, then loads the live
        /// game. Failures are not caught here; the callers, JoinWith and SetCharacterName, handle
        /// them.
        /// </summary>
        private async Task EnterInstitution(string role, CancellationToken cancel)
        {
            // Polls the ticket until the institution opens a room.
            Ticket = await client.CreateTicket(Player.accessToken, role, cancel).ConfigureAwait(false);
            // Waiting is set only after CreateTicket succeeds, so a failed CreateTicket leaves
            // Stage as the caller had it.
            Stage = BarsOnlineStage.Waiting;
            // poll counts follow-up reads only; a ticket matched on creation skips the loop
            // entirely.
            for (int poll = 0; Ticket.match == null && poll < MaxTicketPolls; poll++) {
                Ticket = await client.GetTicket(Player.accessToken, Ticket.id, cancel).ConfigureAwait(false);
            }
            // After the polls run out, the session stays Waiting with Player and Ticket set, and
            // Receipt says so.
            if (Ticket.match == null) {
                Receipt = "Still waiting for an institution. Check again in a moment.";
                return;
            }
            // Game is loaded before Stage becomes Playing, so RequirePlaying's Game check holds
            // from the first moment Playing is seen.
            Game = await client.GetLiveGame(Player.accessToken, Ticket.match.id, cancel).ConfigureAwait(false);
            Stage = BarsOnlineStage.Playing;
            Receipt = Joined;
        }

        /// <summary>
        /// A passive poll. It reads the live game and keeps it only when no command crossed the
        /// request and the session is still Playing.
        /// </summary>
        public async Task Refresh(CancellationToken cancel = default) {
            // Inside an async method, so a failed check faults the returned task rather than
            // throwing at the call site.
            RequirePlaying();
            // Snapshot taken before the request and compared after it returns or fails.
            int edge = Volatile.Read(ref commandEdges);
            try {
                var summary = await client.GetLiveGame(Player.accessToken, MatchId, cancel).ConfigureAwait(false);
                // Cleared even when the result is then discarded, because the request itself
                // reached the server.
                ConnectionError = "";
                // Either a command started or finished meanwhile, or Stage left Playing through
                // End. In both cases the newer state stands and this older read is dropped.
                if (Volatile.Read(ref commandEdges) != edge || Stage != BarsOnlineStage.Playing) {
                    return;
                }
                Game = summary;
            } catch (BarsOnlineException failure) {
                // The same guard on failure keeps a stale poll error from overwriting a command's
                // outcome or a session already ended.
                if (Volatile.Read(ref commandEdges) != edge || Stage != BarsOnlineStage.Playing) {
                    return;
                }
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                // An ordinary failure only sets ConnectionError, and Game keeps the last good
                // summary. A blank message gets the reconnecting text.
                ConnectionError = string.IsNullOrWhiteSpace(failure.Message)
                    ? "The live game is reconnecting." : failure.Message;
            }
        }

        /// <summary>
        /// Eats at chow. The request carries the current Game.version and a fresh "meal" id;
        /// MealOwed is not checked locally.
        /// </summary>
        public async Task EatAtChow(CancellationToken cancel = default) {
            RequirePlaying();
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var resolution = await client.ResolveMeal(Player.accessToken, MatchId,
                    "chow", Game.version, null, newId("meal"), cancel).ConfigureAwait(false);
                // The server's resolution supplies both the new Game and the receipt text.
                Game = resolution.game;
                Receipt = resolution.summary;
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                // Refusal handling, plus a reload when the decision window needs one; see
                // RefusedAndMaybeRefresh.
                await RefusedAndMaybeRefresh(failure, cancel).ConfigureAwait(false);
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // Do whatever the door's page or the goal board offered, by the exact
        // key the server built that control on — no world logic here.
        public async Task FileLifeAction(string actionKey, CancellationToken cancel = default) {
            // Validates the key against the life and officer-life views read from the current
            // Game. It refuses without a request when life actions are blocked or the key is not
            // enabled.
            RequirePlaying();
            var life = BarsLiveLifeReader.Read(Game);
            // ActionBlock returns text when the life state blocks every action, and that text
            // becomes the receipt.
            var refusal = BarsLiveLifeText.ActionBlock(life);
            if (refusal != null) {
                Receipt = refusal;
                ErrorCode = "life_action_blocked";
                return;
            }
            // The key is looked up among goal and family actions. The officer overtime action
            // counts only when its own key is the one asked for.
            var goal = life.goalsAndFamily.goalActions.FirstOrDefault(a => a.key == actionKey);
            var family = life.goalsAndFamily.familyActions.FirstOrDefault(a => a.key == actionKey);
            var overtime = BarsLiveOfficerLifeReader.Read(Game)?.overtime;
            if (overtime?.key != actionKey) {
                overtime = null;
            }
            // Any one enabled match suffices. For example, a disabled goal and an enabled family
            // action with the same key still sends.
            var enabled = (goal != null && goal.enabled) ||
                          (family != null && family.enabled) ||
                          (overtime != null && overtime.enabled);
            // The label and the disabled reason are taken from goal first, then family, then
            // overtime.
            var label = goal?.label ?? family?.label ?? overtime?.label;
            if (!enabled) {
                // The first non-null reason among the three is used; an empty or missing one
                // becomes the generic line.
                var why = goal?.disabledReason ?? family?.disabledReason ?? overtime?.disabledReason;
                Receipt = string.IsNullOrEmpty(why)
                    ? "That is not something you can do from here right now."
                    : why;
                ErrorCode = "life_action_not_offered";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                // The window id and round come from the Game the choice was made on, so the server
                // receives the window the player saw.
                var window = Game.decisionWindow;
                var game = await client.SubmitLiveAction(Player.accessToken, MatchId,
                    newId("act"), actionKey, Game.version, window.serverWindowId,
                    window.roundNumber, cancel).ConfigureAwait(false);
                Game = game;
                // The development receipt is looked for in three places in turn:
                // latestDevelopmentReceipt, then development.latestReceipt, then the first object
                // in development.receipts.
                var development = game.raw?.OptObject("latestDevelopmentReceipt") ??
                                  game.raw?.OptObject("development")?.OptObject("latestReceipt") ??
                                  game.raw?.OptObject("development")?.OptArray("receipts")?.Items
                                      .FirstOrDefault(r => r.kind == BarsJsonKind.Object);
                // The receipt's action is read from "action", falling back to "actionKey", and
                // trimmed before comparing.
                var receiptAction = development?.OptString("action", development.OptString("actionKey", ""))?.Trim();
                // A receipt naming this key supplies its narrative, else its summary, else the
                // stock line. Otherwise, for example key "study" with no receipt, the text is
                // "Filed for this window: " plus the label.
                Receipt = development != null && receiptAction == actionKey
                    ? development.OptString("narrative", development.OptString("summary", "The server recorded this development action."))
                    : "Filed for this window: " + label + ".";
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                await RefusedAndMaybeRefresh(failure, cancel).ConfigureAwait(false);
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        /// <summary>
        /// Files one of Game.actions; an unknown key is refused locally. It does not consult
        /// CanFileAction, so whether this window already holds a choice is left to the server.
        /// </summary>
        public async Task FileAction(string actionKey, CancellationToken cancel = default) {
            RequirePlaying();
            var action = Game.actions.FirstOrDefault(a => a.key == actionKey);
            if (action == null) {
                Receipt = "That action is not offered in this window.";
                ErrorCode = "action_not_offered";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var window = Game.decisionWindow;
                // Same submission as FileLifeAction, with a fresh "act" id for each call.
                var game = await client.SubmitLiveAction(Player.accessToken, MatchId,
                    newId("act"), action.key, Game.version, window.serverWindowId,
                    window.roundNumber, cancel).ConfigureAwait(false);
                Game = game;
                Receipt = "Filed for this window: " + action.label + ".";
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                await RefusedAndMaybeRefresh(failure, cancel).ConfigureAwait(false);
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        public async Task Travel(string routeToken, CancellationToken cancel = default) {
            RequirePlaying();
            // Only a routeToken listed in movementOptions is sent, together with Game.version.
            var option = Game.movementOptions.FirstOrDefault(m => m.routeToken == routeToken);
            if (option == null) {
                Receipt = "That exit is not shown from this room.";
                ErrorCode = "route_not_shown";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var result = await client.TravelBars(
                    Player.accessToken,
                    MatchId,
                    option.routeToken,
                    Game.version,
                    cancel).ConfigureAwait(false);
                Game = result.game;
                // Names the new location by its short name, or its id when that is missing.
                // Example: "You arrived at Yard. You overheard: ..." when a rumor came back.
                Receipt = "You arrived at " + (Game.yourLocation?.shortName ?? Game.yourLocationId) + "." +
                    (result.overheardRumor == null ? "" : " You overheard: " + result.overheardRumor);
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                await RefusedAndMaybeRefresh(failure, cancel).ConfigureAwait(false);
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        /// <summary>
        /// Walks within the room, optionally toward a resident. The destination is not checked
        /// locally; an ArgumentException thrown during the call is reported as
        /// invalid_room_request.
        /// </summary>
        public async Task Walk(BarsRoomPoint destination,
                               string targetResidentId = null,
                               CancellationToken cancel = default) {
            RequirePlaying();
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                // The simulation revision is sent only when the room simulation is for the
                // player's current location; otherwise 0 is sent.
                int simulationRevision = Game.roomSimulation is { } room &&
                                         room.locationId == Game.yourLocationId
                    ? room.revision
                    : 0;
                var resolution = await client.WalkBarsRoom(
                    Player.accessToken,
                    MatchId,
                    Game.version,
                    simulationRevision,
                    destination,
                    targetResidentId,
                    newId("walk"),
                    cancel).ConfigureAwait(false);
                Game = resolution.game;
                LastWalk = resolution.walk;
                // The receipt is the walk event's summary.
                Receipt = resolution.walk.@event.summary;
                ErrorCode = "";
            } catch (ArgumentException failed) {
                Receipt = failed.Message;
                ErrorCode = "invalid_room_request";
            } catch (BarsOnlineException failure) {
                // Walk handles failures itself rather than through Refused, so decision-window
                // copy never applies here.
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                // A room-change code sets the fixed receipt and reloads Game. A failed reload is
                // swallowed, and the next Refresh reads again.
                if (Array.IndexOf(WalkRefreshCodes, failure.code) >= 0) {
                    ErrorCode = failure.code;
                    Receipt = RoomChangedWhileWalking;
                    try {
                        Game = await client.GetLiveGame(Player.accessToken, MatchId, cancel)
                            .ConfigureAwait(false);
                    } catch (BarsOnlineException) {
                        // The walk did not happen; the next refresh will read
                        // what is real.
                    }
                    return;
                }
                // Any other code shows the server's message, or a default.
                ErrorCode = failure.code;
                Receipt = string.IsNullOrEmpty(failure.Message)
                    ? "The room walk could not be completed." : failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        /// <summary>
        /// Reacts to the room's live incident. The event id must match the open event and the
        /// option must be enabled.
        /// </summary>
        public async Task React(string eventId, string reactionId, CancellationToken cancel = default) {
            RequirePlaying();
            var live = Game.roomSimulation?.liveEvent;
            // An event that has already moved on locally is refused without a request.
            if (live == null || live.id != eventId) {
                Receipt = "That incident is no longer open in this room.";
                ErrorCode = "incident_not_shown";
                return;
            }
            var choice = live.options.FirstOrDefault(o => o.id == reactionId);
            if (choice == null || !choice.enabled) {
                // The option's disabledReason is shown when it has one; a missing option gets the
                // stock line.
                Receipt = choice?.disabledReason ?? "That reaction is not offered for this incident.";
                ErrorCode = "reaction_not_offered";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var resolution = await client.ReactToBarsRoomEvent(
                    Player.accessToken,
                    MatchId,
                    eventId,
                    reactionId,
                    newId("reaction"),
                    cancel).ConfigureAwait(false);
                // The reaction resolution carries the new Game and the receipt.
                Game = resolution.game;
                LastReaction = resolution.reaction;
                Receipt = resolution.reaction.summary;
                ErrorCode = "";
            } catch (ArgumentException failed) {
                Receipt = failed.Message;
                ErrorCode = "invalid_room_request";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                Receipt = string.IsNullOrEmpty(failure.Message)
                    ? "That reaction could not be sent." : failure.Message;
                // For the refresh codes the message is set first and Game is reloaded afterwards,
                // so the reload never changes the receipt.
                if (Array.IndexOf(ReactionRefreshCodes, failure.code) >= 0) {
                    // The world moved on; the authoritative room says what is
                    // actually open now. Failing to refresh changes nothing.
                    try {
                        Game = await client.GetLiveGame(Player.accessToken, MatchId, cancel)
                            .ConfigureAwait(false);
                    } catch (BarsOnlineException) { }
                }
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        /// <summary>
        /// A person interaction may take two steps: a server operation such as a fight, then the
        /// room interaction that records it. Both steps share one interaction id, and the first
        /// step's result is kept even when the second fails.
        /// </summary>
        public async Task Interact(string residentId, string actionId, CancellationToken cancel = default) {
            RequirePlaying();
            // The resident must be listed in the current Game's directory, and the action must be
            // enabled for them.
            var resident = Game.residentDirectory.FirstOrDefault(r => r.id == residentId);
            if (resident == null) {
                Receipt = "That person is not in your room.";
                ErrorCode = "person_not_shown";
                return;
            }
            var action = resident.availableActions.FirstOrDefault(a => a.id == actionId);
            if (action == null || !action.enabled) {
                Receipt = action?.disabledReason ?? "That action is not offered for this person.";
                ErrorCode = "person_action_not_offered";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            // The Game the choice was made against. Its decision window feeds the operation, and
            // it is the context when no operation ran.
            var before = Game;
            BarsOperationResolution operation = null;
            // One key for this choice, kept through any refresh-and-retry: when
            // the first attempt's answer was lost, the retry is recognised by
            // the server and answered with the original result instead of
            // failing on the fight's own version.
            var interactionId = newId("person");
            try {
                // The operation step runs only for actions that name an operation type and a
                // resident who is a player.
                if (action.operationType != null && resident.playerId != null) {
                    var window = before.decisionWindow;
                    operation = await client.RunBarsOperation(
                        Player.accessToken, MatchId, action.operationType, resident.playerId,
                        null, null, window.serverWindowId, window.roundNumber,
                        cancel).ConfigureAwait(false);
                    LastOperation = operation.result;
                    LastOperationResidentId = resident.id;
                    // An operation may return no game, in which case Game keeps its prior value.
                    if (operation.game != null) {
                        Game = operation.game;
                    }
                }
                // When an operation returned a game, the interaction is sent against that game's
                // version, so it follows the fight's change.
                var context = operation?.game ?? before;
                // True when the action's type is a combat type and the fight already produced an
                // actor consequence. The fight is then final, whatever happens next.
                var combatAlreadyResolved = Array.IndexOf(BarsOperationReader.CombatOperationTypes,
                                                          action.operationType) >= 0 &&
                                            operation?.result.actorConsequence != null;
                BarsRoomActionResolution interaction;
                try {
                    // operation?.result.id links the note to the fight; it is null for a plain
                    // interaction.
                    interaction = await client.InteractBarsRoom(
                        Player.accessToken, MatchId, context.version,
                        resident.id, action.id, interactionId,
                        operation?.result.id, cancel).ConfigureAwait(false);
                } catch (BarsOnlineException failure) when (
                    !Ends(failure) &&
                    ((failure.code == "version_conflict" && operation != null) ||
                     combatAlreadyResolved)) {
                    // Someone else acted between the fight and its note; the
                    // fight itself is already final, so reload, retry against
                    // the newest version, and at worst still hand back the
                    // consequences the fight already gave.
                    if (failure.code == "version_conflict" && operation != null) {
                        // Only a version conflict after an operation gets this path. Game is
                        // reloaded to learn the newest version, then the call is retried once with
                        // the same interactionId and operation id.
                        var fresh = await client.GetLiveGame(
                            Player.accessToken, MatchId, cancel).ConfigureAwait(false);
                        Game = fresh;
                        try {
                            // If the retry fails again with a non-ending code and the fight was
                            // final, the completed fight is still returned. Any other failure
                            // reaches the outer catch.
                            interaction = await client.InteractBarsRoom(
                                Player.accessToken, MatchId, fresh.version,
                                resident.id, action.id, interactionId,
                                operation.result.id, cancel).ConfigureAwait(false);
                        } catch (BarsOnlineException retryFailure) when (combatAlreadyResolved && !Ends(retryFailure)) {
                            interaction = await CompletedCombatWithoutLink(
                                operation, resident, action, retryFailure, cancel).ConfigureAwait(false);
                        }
                    } else {
                        // A final fight whose note failed for any other non-ending reason goes
                        // straight to the locally built resolution, without a retry.
                        interaction = await CompletedCombatWithoutLink(
                            operation, resident, action, failure, cancel).ConfigureAwait(false);
                    }
                }
                // The interaction's game replaces even the operation's game stored above.
                Game = interaction.game;
                LastInteraction = interaction;
                // When the operation has a summary, the fight receipt is shown instead of the
                // interaction summary.
                Receipt = !string.IsNullOrWhiteSpace(operation?.result.summary)
                    ? BarsOperationReader.FightReceipt(operation.result)
                    : interaction.summary;
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                // Reached when either step failed past the recovery above, including a failed
                // reload inside that recovery.
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                // When the code has decision-window copy, that copy takes precedence over the
                // server's own message below.
                var decisionCopy = BarsDecisionWindowCopy.FailureCopy(failure.code);
                // Game is reloaded only for codes BarsDecisionWindow marks as needing it; a failed
                // reload keeps the old Game.
                if (BarsDecisionWindow.NeedsRefresh(failure.code)) {
                    try {
                        Game = await client.GetLiveGame(
                            Player.accessToken, MatchId, cancel).ConfigureAwait(false);
                    } catch (BarsOnlineException) { }
                }
                // An operation with a consequence is final, so its summary is still reported even
                // though the interaction failed.
                var completedOperation = operation != null && operation.result.actorConsequence != null
                    ? operation
                    : null;
                // A combat action with no final operation and no decision copy may still have
                // resolved on the server before the reply was lost, so the receipt warns the
                // player to refresh.
                var combatWasCompleted = decisionCopy == null &&
                                         Array.IndexOf(BarsOperationReader.CombatOperationTypes,
                                                       action.operationType) >= 0 &&
                                         completedOperation == null;
                // Precedence: the final fight summary plus the failure message, then the decision
                // copy narrative, then the possible-fight warning, then the server's message or a
                // default. Example: a fight with a consequence followed by a lost note gives the
                // fight summary, then "The fight remains final...".
                Receipt = completedOperation != null
                    ? completedOperation.result.summary + " The fight remains final even though its optional relationship note could not be saved: " +
                      (string.IsNullOrEmpty(failure.Message)
                          ? "refresh to view the durable receipt."
                          : failure.Message)
                    : decisionCopy != null
                    ? decisionCopy.narrative
                    : combatWasCompleted
                    ? "The connection ended before the server's fight receipt arrived. The fight may already be final; refresh before attempting another action. " + failure.Message
                    : string.IsNullOrEmpty(failure.Message)
                    ? "That interaction could not be completed."
                    : failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // The server decides what can be stored; this only relays the chosen
        // keys. An empty list clears the routine.
        public async Task SetRoutine(
            int momentIndex, IReadOnlyList<string> keys, CancellationToken cancel = default) {
            RequirePlaying();
            // Routines belong to a moment, so momentIndex must name a moment listed in
            // Game.defaultActions.
            var moment = Game.defaultActions.FirstOrDefault(d => d.momentIndex == momentIndex);
            if (moment == null) {
                Receipt = "That moment has no routine.";
                ErrorCode = "routine_moment_not_shown";
                return;
            }
            // Every key must be a choice for that moment. A null list is refused, but an empty
            // list passes and clears the routine.
            if (keys == null ||
                keys.Any(key => !moment.choices.Any(c => c.key == key))) {
                Receipt = "That choice is not offered for this moment.";
                ErrorCode = "routine_choice_not_offered";
                return;
            }
            // A depth of 0 or less sets no local limit. Example: depth 3 with four keys is refused
            // as routine_too_long.
            if (moment.depth > 0 && keys.Count > moment.depth) {
                Receipt = "This routine holds at most " + moment.depth + " choices.";
                ErrorCode = "routine_too_long";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var game = await client.SetBarsRoutine(
                    Player.accessToken, MatchId, momentIndex, keys, cancel).ConfigureAwait(false);
                Game = game;
                // Routine numbers shown to the player are one-based: momentIndex 0 prints as
                // Routine 1.
                Receipt = keys.Count == 0
                    ? "Routine " + (momentIndex + 1) + " cleared."
                    : "Routine " + (momentIndex + 1) + " saved: " +
                      string.Join(", ", keys.Select(k =>
                          moment.choices.First(c => c.key == k).label)) + ".";
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                // Failures here land in ConnectionError, not Receipt, which keeps its earlier
                // text.
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "That routine could not be saved." : failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        /// <summary>
        /// Makes a key from Game.actions the default for the current moment.
        /// </summary>
        public async Task SetDefaultAction(string actionKey, CancellationToken cancel = default) {
            RequirePlaying();
            var action = Game.actions.FirstOrDefault(a => a.key == actionKey);
            if (action == null) {
                Receipt = "That action is not offered in this window.";
                ErrorCode = "action_not_offered";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                // The moment sent is Game.momentIndex at the time of the call.
                var game = await client.SetBarsDefaultAction(
                    Player.accessToken, MatchId, Game.momentIndex, action.key, cancel)
                    .ConfigureAwait(false);
                Game = game;
                // The printed routine number comes from the returned Game, which may differ if the
                // moment has advanced.
                Receipt = action.label + " is routine " + (Game.momentIndex + 1) + ".";
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "That default action could not be saved." : failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        /// <summary>
        /// Buys from the commissary after checking that the item is listed and the wallet covers
        /// it.
        /// </summary>
        public async Task Buy(string itemId, CancellationToken cancel = default) {
            RequirePlaying();
            var economy = Game.economy;
            var item = economy?.catalog.FirstOrDefault(i => i.id == itemId);
            if (item == null) {
                Receipt = "That item is not in the commissary.";
                ErrorCode = "item_not_listed";
                return;
            }
            // Items priced in "barsCoins" are checked against barsCoins, and every other currency
            // against commissaryCredits. Example: price 40 with 30 credits is refused as
            // item_not_affordable.
            var balance = item.currency == "barsCoins" ? economy.wallet.barsCoins : economy.wallet.commissaryCredits;
            if (item.price > balance) {
                Receipt = "You cannot afford " + item.name + ".";
                ErrorCode = "item_not_affordable";
                return;
            }
            // On success only Game.economy is replaced; the rest of Game stays as it was until the
            // next refresh.
            await WorldAction(() => client.PurchaseBarsItem(Player.accessToken, MatchId, item.id, cancel),
                item.name + " was added to your property.").ConfigureAwait(false);
        }

        /// <summary>
        /// Equips an item the inventory lists; ownership is the only local check.
        /// </summary>
        public async Task Equip(string itemId, CancellationToken cancel = default) {
            RequirePlaying();
            var item = Game.economy?.inventory.FirstOrDefault(i => i.id == itemId);
            if (item == null) {
                Receipt = "You do not own that.";
                ErrorCode = "item_not_owned";
                return;
            }
            await WorldAction(() => client.EquipBarsOutfit(Player.accessToken, MatchId, item.id, cancel),
                item.name + " is now equipped.").ConfigureAwait(false);
        }

        /// <summary>
        /// Changes career assignment. Only an eligible assignment from Game.career is sent.
        /// </summary>
        public async Task SetAssignment(string assignmentId, CancellationToken cancel = default)
        {
            RequirePlaying();
            var assignment = Game.career?.assignments.FirstOrDefault(a => a.id == assignmentId);
            if (assignment == null) {
                Receipt = "That assignment is not offered to you.";
                ErrorCode = "assignment_not_offered";
                return;
            }
            if (!assignment.eligible) {
                // An ineligible assignment shows its opening text when that is non-empty,
                // otherwise a generic line.
                Receipt = assignment.opening != ""
                    ? assignment.opening
                    : "You are not eligible for " + assignment.name + " yet.";
                ErrorCode = "assignment_not_eligible";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var career = await client.SetBarsAssignment(
                    Player.accessToken, MatchId, assignment.id, cancel).ConfigureAwait(false);
                // Only Game.career is patched, with the returned career.
                if (Game != null)
                {
                    Game.career = career;
                }
                // The receipt names the assignment from the server's reply, not the one requested.
                Receipt = "Assigned to " + career.assignment.name + ".";
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "That career change could not be completed." : failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // The property actions this player can take right now with what they
        // hold — the menu, built from server-named things the client already
        // has, so a tap is always a useful refusal at worst.
        public string[] OfferedPropertyActions()
        {
            // Builds the menu from the current Game; with no economy, nothing is offered.
            var economy = Game?.economy;
            if (economy == null) {
                return Array.Empty<string>();
            }
            // Only the role string "Officer" counts as an officer, and a missing career does not.
            var isOfficer = Game.career?.role == "Officer";
            var offered = new List<string>();
            // Location and holdings decide each entry. Example: an inmate in the chow hall holding
            // one hooch pouch gets steal-chow-fruit, drink-hooch and sell-hooch.
            if (!isOfficer && Game.yourLocationId == "services-main-chow-hall") {
                offered.Add("steal-chow-fruit");
            }
            if (!isOfficer && economy.Owned("hooch-pouch") > 0) {
                offered.Add("drink-hooch");
                offered.Add("sell-hooch");
            }
            // The only entry open to officers.
            if (economy.Owned("energy-drink") > 0) {
                offered.Add("consume-energy-drink");
            }
            if (!isOfficer && economy.Owned("contraband-stimulant") > 0) {
                offered.Add("use-contraband-stimulant");
            }
            // Any location id starting with "visitation-" offers the smuggling attempt to
            // non-officers.
            if (!isOfficer && Game.yourLocationId.StartsWith(
                    "visitation-", StringComparison.Ordinal)) {
                offered.Add("attempt-visit-smuggling");
            }
            return offered.ToArray();
        }

        /// <summary>
        /// True when every input is owned in at least its quantity. Example: inputs of 2 thread and
        /// 1 cloth, with 3 thread and 0 cloth held, give false. A recipe with no inputs is ready
        /// whenever an economy exists.
        /// </summary>
        public bool RecipeReady(BarsCraftRecipe recipe) =>
            Game?.economy != null &&
            recipe.inputs.All(input => Game.economy.Owned(input.itemId) >=
                                       input.quantity);

        /// <summary>
        /// Set on success by PropertyAction, IntoxicantAction and FixtureAction.
        /// </summary>
        public BarsPropertyActionResolution LastPropertyAction { get; private set; }

        /// <summary>
        /// Property actions other than crafting must appear in OfferedPropertyActions. Crafting
        /// needs a known recipe the player can make.
        /// </summary>
        public async Task PropertyAction(
            string actionType, string recipeId = null, CancellationToken cancel = default)
        {
            RequirePlaying();
            if (actionType == "craft") {
                var recipe = Game.economy?.craftRecipes.FirstOrDefault(
                    r => r.id == recipeId);
                if (recipe == null) {
                    Receipt = "That project is not one you know.";
                    ErrorCode = "recipe_not_listed";
                    return;
                }
                // Officers cannot craft, and every input must be held.
                if (Game.career?.role == "Officer" || !RecipeReady(recipe)) {
                    Receipt = "You do not hold everything " + recipe.name + " takes.";
                    ErrorCode = "recipe_not_ready";
                    return;
                }
            } else if (Array.IndexOf(OfferedPropertyActions(), actionType) < 0) {
                Receipt = "That is not something you can do with your property here.";
                ErrorCode = "property_action_not_offered";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                // The recipe id is sent only for crafting, and the fixture arguments are null
                // here.
                var resolution = await client.RunBarsPropertyAction(
                    Player.accessToken, MatchId, actionType,
                    actionType == "craft" ? recipeId : null,
                    null, null, null, cancel).ConfigureAwait(false);
                Game = resolution.game;
                LastPropertyAction = resolution;
                Receipt = resolution.summary;
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "That property action could not be completed." : failure.Message;
                // The failure text is shown both as ConnectionError and as the receipt.
                Receipt = ConnectionError;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // The question page stands on the current life, categorised where the
        // document is read — nothing here reorders what the life said.
        public BarsLiveWardrobePage WardrobePage() =>
            BarsLiveWardrobeText.Page(BarsLiveWardrobeReader.Read(Game?.raw));

        // Runs an action by its own keys, only while it is still on the page.
        public async Task WardrobeAction(
            BarsLiveWardrobeAction action, CancellationToken cancel = default)
        {
            RequirePlaying();
            // The action must still be one of the current page's lines, matched by action, slot
            // and garment id, so a stale button is refused.
            if (action == null || !WardrobePage().lines.Any(l => l.action != null &&
                    l.action.action == action.action &&
                    l.action.slot == action.slot &&
                    l.action.garmentId == action.garmentId)) {
                Receipt = "That is not in your wardrobe now.";
                ErrorCode = "wardrobe_not_offered";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var game = await client.RunBarsWardrobe(
                    Player.accessToken, MatchId, action, cancel).ConfigureAwait(false);
                Game = game;
                // The receipt is the summary from reading the wardrobe again in the new Game.
                Receipt = BarsLiveWardrobeReader.Read(Game?.raw).summary;
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "That could not be done." : failure.Message;
                Receipt = ConnectionError;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // The question page, divided where the document is asked.
        public BarsLiveOutsidePage OfficerOutsidePage(
            string departureId, IEnumerable<string> bag) =>
            BarsLiveOfficerOutsideText.Page(
                BarsLiveOfficerOutsideReader.Read(Game?.raw),
                departureId,
                bag);

        // Runs a home life located by its own keys, only while that line is
        // still on the page.
        public async Task OfficerLifeAction(
            BarsLiveOutsideAction action, CancellationToken cancel = default)
        {
            RequirePlaying();
            // The page is built from the action's own departure and bag before the null check. A
            // null action gives a page for a null departure and an empty bag.
            var page = OfficerOutsidePage(action?.departureId, action?.bag ?? Array.Empty<string>());
            // Only the eight listed action words pass. Every key on the action, including bag and
            // dealIds compared in order, must equal a line on the page, and a null bag or dealIds
            // counts as empty.
            if (action == null ||
                action.action is not ("morning" or "evening" or "household" or "date" or "answer" or "terms" or "night-shift" or "call-off") ||
                !page.lines.Any(l => l.action != null &&
                    l.action.action == action.action &&
                    l.action.departureId == action.departureId &&
                    l.action.bag.SequenceEqual(action.bag ?? Array.Empty<string>()) &&
                    l.action.eveningId == action.eveningId &&
                    l.action.married == action.married &&
                    l.action.itemId == action.itemId &&
                    l.action.dealId == action.dealId &&
                    l.action.answer == action.answer &&
                    l.action.price == action.price &&
                    l.action.targetId == action.targetId &&
                    l.action.dealIds.SequenceEqual(action.dealIds ?? Array.Empty<int>()))) {
                Receipt = "That is not yours to do at home now.";
                ErrorCode = "officer_life_not_offered";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var resolution = await client.RunBarsOfficerLife(
                    Player.accessToken, MatchId, action, cancel).ConfigureAwait(false);
                Game = resolution.game;
                // The receipt joins headline and notice with ". ".
                Receipt = resolution.headline + ". " + resolution.notice;
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "That could not be done." : failure.Message;
                Receipt = ConnectionError;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // The question page, divided where the document is asked.
        public BarsLiveStaffConductPage StaffConductPage() =>
            BarsLiveStaffConductText.Page(
                BarsLiveStaffConductReader.Read(Game?.raw),
                Game?.economy?.wallet?.commissaryCredits ?? 0,
                (Game?.career?.role ?? "Inmate") == "Inmate");

        // Runs a staff physical action by its own keys, only while that line
        // is still on the page.
        public async Task StaffConductAction(
            BarsLiveStaffAction action, CancellationToken cancel = default)
        {
            RequirePlaying();
            // Matched on action, officer, approach, item and answer against the staff page built
            // from the current Game.
            if (action == null ||
                !StaffConductPage().lines.Any(l => l.action != null &&
                    l.action.action == action.action &&
                    l.action.officerId == action.officerId &&
                    l.action.approach == action.approach &&
                    l.action.itemId == action.itemId &&
                    l.action.answer == action.answer)) {
                Receipt = "That is not something you can do with staff now.";
                ErrorCode = "staff_conduct_not_offered";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var resolution = await client.RunBarsStaffConduct(
                    Player.accessToken, MatchId, action, cancel).ConfigureAwait(false);
                Game = resolution.game;
                Receipt = resolution.headline + ". " + resolution.notice;
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "That could not be done." : failure.Message;
                Receipt = ConnectionError;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // The question page, divided where the document is asked.
        public BarsLiveHobbyCraftPage HobbyCraftPage()
        {
            // Stamina comes from raw vitals and defaults to 0. Credits also default to 0, and a
            // missing role counts as Inmate.
            var craft = BarsLiveHobbyCraftReader.Read(Game?.raw);
            var vitals = Game?.raw?.OptObject("vitals");
            return BarsLiveHobbyCraftText.Page(
                craft,
                Game?.economy?.wallet?.commissaryCredits ?? 0,
                vitals?.OptInt("stamina", 0) ?? 0,
                (Game?.career?.role ?? "Inmate") == "Inmate");
        }

        // Runs a hobby-craft action located by its own keys, only while that
        // line is still on the page. Sign-up needs none; the others do.
        public async Task HobbyCraftAction(
            BarsLiveCraftAction action, CancellationToken cancel = default)
        {
            RequirePlaying();
            var page = HobbyCraftPage();
            // Enrolling needs only page.canSignUp. Any other action must match, key for key, an
            // action listed on a commission, piece, bench or shop entry.
            if (action == null ||
                (action.action == "enroll"
                    ? !page.canSignUp
                    : !page.commissions.Concat(page.pieces)
                        .Concat(page.benches).Concat(page.shop)
                        .SelectMany(c => c.actions)
                        .Any(a => a.action == action?.action &&
                                  a.materialId == action.materialId &&
                                  a.units == action.units &&
                                  a.disciplineId == action.disciplineId &&
                                  a.commissionId == action.commissionId &&
                                  a.pieceId == action.pieceId &&
                                  a.buyerId == action.buyerId))) {
                Receipt = "That is not something the art room offers you now.";
                ErrorCode = "hobby_craft_not_offered";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var resolution = await client.RunBarsHobbyCraft(
                    Player.accessToken, MatchId, action, cancel).ConfigureAwait(false);
                Game = resolution.game;
                Receipt = resolution.headline + ". " + resolution.notice;
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "That could not be done." : failure.Message;
                Receipt = ConnectionError;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // The question page, divided where the document is asked.
        public BarsLiveAppointmentsPage AppointmentsPage()
        {
            // Defaults when Game lacks them: day 1, moment 0, credits 0, stamina 0, not
            // segregated, role Inmate.
            var appointments = BarsLiveAppointmentsReader.Read(Game?.raw);
            var vitals = Game?.raw?.OptObject("vitals");
            var segregation = Game?.raw?.OptObject("segregation")
                ?.OptBoolean("active", false) == true;
            return BarsLiveAppointmentsText.Page(
                appointments,
                Game?.day ?? 1,
                Game?.momentIndex ?? 0,
                Game?.economy?.wallet?.commissaryCredits ?? 0,
                vitals?.OptInt("stamina", 0) ?? 0,
                segregation,
                (Game?.career?.role ?? "Inmate") == "Inmate");
        }

        // Requests a kind of visit or court date, or attends the one called —
        // located by the thing it names, only while that line is on the page.
        public async Task AppointmentAction(
            string action, string id, CancellationToken cancel = default)
        {
            RequirePlaying();
            var page = AppointmentsPage();
            // "request" needs a kind with that id that can be requested. "attend" needs the called
            // appointment id and canAttend. Any other word is refused.
            if (!(action == "request"
                    ? page.kinds.Any(k => k.id == id && k.canRequest)
                    : action == "attend" && page.calledId == id && page.canAttend)) {
                Receipt = "That is not something you can request or attend now.";
                ErrorCode = "appointment_not_offered";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                // The id goes into the request slot or the attend slot according to the action,
                // and the other slot is null.
                var resolution = await client.RunBarsAppointment(
                    Player.accessToken, MatchId, action,
                    action == "request" ? id : null,
                    action == "attend" ? id : null,
                    cancel).ConfigureAwait(false);
                Game = resolution.game;
                Receipt = resolution.headline + ". " + resolution.notice;
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "That could not be done." : failure.Message;
                Receipt = ConnectionError;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // The question page, divided where the document is asked.
        public BarsLiveIntoxicantsPage IntoxicantsPage()
        {
            // The page weighs intoxicants against current credits and the held inventory, passed
            // as id and quantity pairs.
            var intoxicants = BarsLiveIntoxicantsReader.Read(Game?.raw);
            var inventory = BarsLiveIntoxicantsText.Inventory(
                (Game?.economy?.inventory ?? Array.Empty<BarsCatalogItem>())
                    .Select(i => (i.id, i.quantity)));
            return BarsLiveIntoxicantsText.Page(
                intoxicants,
                Game?.economy?.wallet?.commissaryCredits ?? 0,
                inventory);
        }

        // A drug, a home-made wallet dose or the drink, or a tool — only while
        // that line is still on the page.
        public async Task IntoxicantAction(
            string actionType, string itemId, CancellationToken cancel = default)
        {
            RequirePlaying();
            var page = IntoxicantsPage();
            // Four action types are accepted. get-paraphernalia needs a tool that can be got;
            // use-contraband-stimulant needs a drug line holding that dose; drink-hooch needs the
            // hooch-drink line to be takeable. take-intoxicant needs a takeable line and may not
            // name hooch-drink. Anything else is refused.
            if (!(actionType == "get-paraphernalia"
                    ? page.tools.Any(t => t.id == itemId && t.canGet)
                    : actionType == "use-contraband-stimulant"
                        ? page.drugs.Any(d => d.heldDoseItemId == "contraband-stimulant")
                        : actionType == "drink-hooch"
                            ? page.drugs.Any(d => d.id == "hooch-drink" && d.canTake)
                            : actionType == "take-intoxicant" && itemId != "hooch-drink" &&
                              page.drugs.Any(d => d.id == itemId && d.canTake))) {
                Receipt = "That is not something you can take or get here.";
                ErrorCode = "intoxicant_not_offered";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                // These go through the property action endpoint, and itemId is sent only for
                // take-intoxicant and get-paraphernalia.
                var resolution = await client.RunBarsPropertyAction(
                    Player.accessToken, MatchId, actionType, null, null, null, null,
                    cancel,
                    actionType == "take-intoxicant" || actionType == "get-paraphernalia" ? itemId : null)
                    .ConfigureAwait(false);
                Game = resolution.game;
                LastPropertyAction = resolution;
                Receipt = resolution.summary;
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "That could not be done." : failure.Message;
                Receipt = ConnectionError;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // A hospitalized character acts on nothing; an active operational
        // event stops room actions where it closes the player's room or zone,
        // or locks movement down.
        public bool RoomActionsAllowed {
            // Reads the raw JSON. With no Game everything is blocked, and a hospitalized character
            // is blocked. Otherwise only an ACTIVE operational event with a non-blank eventType
            // can block.
            get {
                if (Game == null) {
                    return false;
                }
                if (Game.raw.OptObject("vitals")?.OptString("condition", "") == "Hospitalized") {
                    return false;
                }
                var status = Game.raw.OptObject("operationalStatus");
                // A missing status, any status other than ACTIVE, or a null or blank eventType
                // leaves room actions allowed.
                if (status == null ||
                    status.OptString("status", "NORMAL") != "ACTIVE" ||
                    status.IsNullMember("eventType") ||
                    BarsOnlineContract.KotlinTrim(status.OptString("eventType", "")) == "") {
                    return true;
                }
                var location = Game.raw.OptObject("yourLocation");
                // Blocked when the player's location id is among the closed locations, or its zone
                // id among the closed zones.
                var closed = location != null &&
                    (HasString(status.OptArray("closedLocationIds"), location.OptString("id", "")) ||
                     HasString(status.OptArray("closedZoneIds"), location.OptString("zoneId", "")));
                var movement = status.OptString("movementMode", "NORMAL");
                // LOCKDOWN or EVACUATION movement also blocks. Any other mode, including a missing
                // one read as NORMAL, allows actions.
                return !closed && movement != "LOCKDOWN" && movement != "EVACUATION";
            }
        }

        /// <summary>
        /// Matches only string items, exactly; a null array never matches.
        /// </summary>
        private static bool HasString(BarsJsonValue array, string value) =>
            array != null &&
            array.Items.Any(item => item.kind == BarsJsonKind.String && item.AsString() == value);

        /// <summary>
        /// Inspects or tampers with a labelled object in the room. Local checks come first: the
        /// action type, the fixture fields, RoomActionsAllowed and the fixture's recorded state.
        /// </summary>
        public async Task FixtureAction(
            string actionType, string fixtureId, string fixtureLabel, string fixtureKind,
            CancellationToken cancel = default)
        {
            RequirePlaying();
            if (actionType != InspectFixture && actionType != TamperFixture) {
                // Refuse returns a completed task, so these awaits finish at once.
                await Refuse("That property action is unavailable.", "property_action_unsupported");
                return;
            }
            if (string.IsNullOrWhiteSpace(fixtureId) ||
                string.IsNullOrWhiteSpace(fixtureLabel) ||
                string.IsNullOrWhiteSpace(fixtureKind)) {
                await Refuse("Choose a labeled object in your current room.", "fixture_required");
                return;
            }
            if (!RoomActionsAllowed) {
                await Refuse("Room actions are not available right now.", "room_actions_blocked");
                return;
            }
            // The state the economy records for this fixture at this location. A missing economy
            // or record counts as UNTOUCHED.
            var state = Game.economy?.FixtureInteraction(Game.yourLocationId, fixtureId) ?? "UNTOUCHED";
            var broken = state == "TAMPERED" || state == "SEARCHED_AND_TAMPERED";
            var searched = state == "SEARCHED" || state == "SEARCHED_AND_TAMPERED";
            // A tampered fixture refuses both actions. A searched-only fixture refuses another
            // inspect but still allows tampering.
            if (broken) {
                await Refuse(fixtureLabel + " has already been tampered with or broken. It cannot be searched or broken again.",
                    "fixture_already_broken");
                return;
            }
            if (actionType == InspectFixture && searched) {
                await Refuse(fixtureLabel + " has already been searched. You may still tamper with it, but another search will not reveal anything new.",
                    "fixture_already_searched");
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var resolution = await client.RunBarsPropertyAction(
                    Player.accessToken, MatchId, actionType, null,
                    fixtureId, fixtureLabel, fixtureKind, cancel).ConfigureAwait(false);
                LastPropertyAction = resolution;
                Game = resolution.game;
                // On success the resolution supplies the new Game and the receipt. Failures go to
                // ConnectionError and leave Receipt as it was.
                Receipt = resolution.summary;
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "That object action could not be completed." : failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        /// <summary>
        /// Searches the current room with no local checks. Unlike most commands it does not clear
        /// ConnectionError first, and a failure sets Receipt.
        /// </summary>
        public async Task SearchRoom(CancellationToken cancel = default)
        {
            RequirePlaying();
            Interlocked.Increment(ref commandEdges);
            try {
                var resolution = await client.SearchBarsRoom(
                    Player.accessToken, MatchId, cancel).ConfigureAwait(false);
                Game = resolution.game;
                Receipt = resolution.summary;
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                Receipt = string.IsNullOrEmpty(failure.Message)
                    ? "The room search could not be completed." : failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        public async Task Transfer(string targetMatchId, CancellationToken cancel = default)
        {
            RequirePlaying();
            // Only a destination listed in Game.transferOptions is sent.
            var option = Game.transferOptions.FirstOrDefault(i => i.matchId == targetMatchId);
            if (option == null) {
                Receipt = "That institution is not a transfer option for you.";
                ErrorCode = "transfer_not_offered";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                await client.TransferBarsPlayer(
                    Player.accessToken, MatchId, option.matchId, cancel).ConfigureAwait(false);
                // The server's transfer reply is not used. A ticket is built locally so that
                // MatchId points at the target, keeping the old ticket id and career.
                Ticket = new BarsMatchTicket {
                    id = Ticket?.id ?? "",
                    status = "transferred",
                    career = Ticket?.career,
                    persistent = true,
                    match = new BarsMatchInfo {
                        id = option.matchId,
                        status = "active",
                        persistent = true,
                        players = Array.Empty<BarsMatchPlayer>()
                    }
                };
                // Game is read from the target match. If this read fails, Ticket already points at
                // the new match while Game still holds the old one.
                Game = await client.GetLiveGame(
                    Player.accessToken, option.matchId, cancel).ConfigureAwait(false);
                Receipt = "You were transferred to " + option.name + ".";
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "The transfer could not be completed." : failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        /// <summary>
        /// Not async, so RequirePlaying throws directly to the caller and local refusals return
        /// Refuse's completed task. Invite, AnswerInvitation, Promote and LeaveOrganization behave
        /// the same way.
        /// </summary>
        public Task CreateOrganization(string name, CancellationToken cancel = default)
        {
            RequirePlaying();
            var state = Game.organizations;
            // The name is trimmed with KotlinTrim, and the trimmed form is both checked and sent.
            // Example: "  Ox " trims to "Ox", two characters, and is refused.
            var trimmed = BarsOnlineContract.KotlinTrim(name ?? "");
            if (state == null || !state.canFound) {
                // state.founderRequirement explains why founding is closed when the server gives a
                // reason.
                return Refuse(state?.founderRequirement ?? "You cannot found an organization yet.",
                    "cannot_found");
            }
            if (trimmed.Length < 3) {
                return Refuse("An organization name needs at least three characters.",
                    "organization_name_short");
            }
            return OrganizationAction(
                () => client.CreateBarsOrganization(Player.accessToken, MatchId, trimmed, cancel),
                trimmed + " was founded.");
        }

        public Task Invite(string targetPlayerId, CancellationToken cancel = default)
        {
            RequirePlaying();
            var state = Game.organizations;
            // The target must be in the recruitable list of the current organization state.
            var target = state?.recruitable.FirstOrDefault(r => r.playerId == targetPlayerId);
            if (state?.yours == null) {
                return Refuse("You are not in an organization.", "no_organization");
            }
            if (target == null) {
                return Refuse("That player cannot be recruited right now.", "not_recruitable");
            }
            // The invite is sent under the player's own organization id.
            return OrganizationAction(
                () => client.InviteBarsPlayer(Player.accessToken, MatchId,
                    state.yours.summary.id, target.playerId, cancel),
                target.displayName + " was invited.");
        }

        public Task AnswerInvitation(string inviteId, bool accept, CancellationToken cancel = default)
        {
            RequirePlaying();
            // Only invitations listed in the current state can be answered; accept chooses between
            // joining and declining.
            var invite = Game.organizations?.invitations.FirstOrDefault(i => i.id == inviteId);
            if (invite == null) {
                return Refuse("That invitation is not open to you.", "invitation_not_open");
            }
            return OrganizationAction(
                () => client.RespondBarsInvitation(Player.accessToken, MatchId, invite.id, accept, cancel),
                accept
                    ? "You joined " + invite.organizationName + "."
                    : "You declined " + invite.organizationName + ".");
        }

        public Task Promote(string targetPlayerId, CancellationToken cancel = default)
        {
            RequirePlaying();
            var yours = Game.organizations?.yours;
            // The m.you test excludes the player, so promoting oneself is refused as not_a_member.
            var member = yours?.members.FirstOrDefault(m => m.playerId == targetPlayerId && !m.you);
            if (yours == null) {
                return Refuse("You are not in an organization.", "no_organization");
            }
            if (member == null) {
                return Refuse("That player is not another member of your organization.", "not_a_member");
            }
            return OrganizationAction(
                () => client.PromoteBarsMember(Player.accessToken, MatchId,
                    yours.summary.id, member.playerId, cancel),
                member.displayName + " was promoted.");
        }

        public Task LeaveOrganization(CancellationToken cancel = default)
        {
            RequirePlaying();
            var yours = Game.organizations?.yours;
            if (yours == null) {
                return Refuse("You are not in an organization.", "no_organization");
            }
            // Leaves the player's own organization by its id.
            return OrganizationAction(
                () => client.LeaveBarsOrganization(Player.accessToken, MatchId, yours.summary.id, cancel),
                "You left " + yours.summary.name + ".");
        }

        /// <summary>
        /// Throws InvalidOperationException unless Stage is Playing and Game exists. In async
        /// methods this faults the task; in plain Task-returning ones it throws at the call.
        /// </summary>
        void RequirePlaying() {
            if (Stage != BarsOnlineStage.Playing || Game == null) {
                throw new InvalidOperationException("Join an institution first.");
            }
        }
        /// <summary>
        /// Exact match of the code against SessionEndingCodes; a null code never matches.
        /// </summary>
        private static bool Ends(BarsOnlineException failure) { return Array.IndexOf(SessionEndingCodes, failure.code) >= 0; }
        /// <summary>
        /// Tears the session down: marks it ended, moves to Disconnected, and clears Player, Ticket
        /// and Game. Every later command then fails RequirePlaying on this instance.
        /// </summary>
        private void End(BarsOnlineException failure) {
            SessionEnded = true;
            Stage = BarsOnlineStage.Disconnected;
            Player = null;
            Ticket = null;
            Game = null;
            ConnectionError = "";
            ErrorCode = failure.code;
            // "account_required" asks for an account sign-in, and every other ending code asks to
            // sign in again. Example: "Session expired." becomes "Session expired. Sign in again
            // to return to the institution."
            Receipt = failure.Message + (failure.code == "account_required"
                ? " Sign in with your account to play here."
                : " Sign in again to return to the institution.");
        }

        /// <summary>
        /// Default refusal handling for joins and decision commands. Ending codes go to End; all
        /// others set ErrorCode and a receipt.
        /// </summary>
        private void Refused(BarsOnlineException failure) {
            if (Ends(failure)) {
                End(failure);
                return;
            }
            ErrorCode = failure.code;
            var decisionCopy = BarsDecisionWindowCopy.FailureCopy(failure.code);
            // When decision-window copy exists, it replaces the server message with "headline.
            // narrative".
            Receipt = decisionCopy == null
                ? failure.Message
                : decisionCopy.headline + ". " + decisionCopy.narrative;
        }

        /// <summary>
        /// Refused runs first; Game is reloaded only if the session is still Playing and the code
        /// needs it.
        /// </summary>
        private async Task RefusedAndMaybeRefresh(BarsOnlineException failure, CancellationToken cancel) {
            Refused(failure);
            // Checking Stage after Refused keeps the reload from reading Player.accessToken once
            // End has cleared Player.
            if (Stage != BarsOnlineStage.Playing || !BarsDecisionWindow.NeedsRefresh(failure.code)) {
                return;
            }

            try {
                Game = await client.GetLiveGame(Player.accessToken, MatchId, cancel)
                    .ConfigureAwait(false);
            } catch (BarsOnlineException) {
                // The original refusal remains authoritative; the ordinary
                // refresh cadence will retry the current window.
            }
        }

        // Registers this device for reminders — nothing the institution
        // needs, and a failure here leaves the session usable.
        private async Task RegisterRemindersOnce(CancellationToken cancel)
        {
            // Called during a join only when DeviceToken gives a non-empty token; it reads the
            // token again here.
            var device = DeviceToken?.Invoke();
            try {
                var configured = await client.RegisterPushToken(Player.accessToken, device, cancel)
                    .ConfigureAwait(false);
                RemindersConfigured = configured;
                // The token is recorded only after the server accepts it, so after a failed
                // registration TestReminder and ForgetReminders keep refusing.
                registeredToken = device;
            } catch (BarsOnlineException failure) {
                ReminderSummary = string.IsNullOrEmpty(failure.Message)
                    ? "Reminders could not be registered on this device." : failure.Message;
            }
        }

        // A problem here leaves the session usable: the directory simply is
        // not there until the player asks for it again.
        private async Task LoadFriendsOnce(CancellationToken cancel)
        {
            // The old error is cleared first, so a success leaves no stale message.
            FriendsError = "";
            try {
                Friends = await client.GetFriends(Player.accessToken, cancel).ConfigureAwait(false);
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    // Session-ending codes are rethrown for the caller to End; JoinWith and
                    // RetryFriends both do so.
                    throw;
                }
                FriendsError = (string.IsNullOrEmpty(failure.Message)
                    ? "Your friends list could not be loaded." : failure.Message) +
                    " Tap Retry friends.";
            }
        }

        // A problem here leaves the session usable: the story simply is not
        // there until the player asks for it again.
        private async Task LoadLivedOnce(CancellationToken cancel)
        {
            // Same pattern as LoadFriendsOnce. On an ordinary failure Lived keeps its value.
            LivedError = "";
            try {
                Lived = await client.GetBarsCharacterLived(Player.accessToken, cancel)
                    .ConfigureAwait(false);
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    throw;
                }
                LivedError = (string.IsNullOrEmpty(failure.Message)
                    ? "Your character's story could not be loaded." : failure.Message) +
                    " Tap Reload story.";
            }
        }

        // Re-read the story for this character. A session-ending refusal ends
        // the session.
        public async Task ReloadLived(CancellationToken cancel = default)
        {
            // Only a session-ending failure escapes LoadLivedOnce, so this catch always ends the
            // session. Ordinary failures land in LivedError, and ErrorCode is still cleared.
            RequirePlaying();
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                await LoadLivedOnce(cancel).ConfigureAwait(false);
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                End(failure);
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // As LoadLivedOnce: the routine simply is not there until the player asks again.
        private async Task LoadDaysOnce(CancellationToken cancel)
        {
            // Same pattern again: ordinary failures go to DaysError, and session-ending ones are
            // rethrown.
            DaysError = "";
            try {
                Days = await client.GetBarsCharacterDays(Player.accessToken, cancel)
                    .ConfigureAwait(false);
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    throw;
                }
                DaysError = (string.IsNullOrEmpty(failure.Message)
                    ? "Your character's days could not be loaded." : failure.Message) +
                    " Tap Reload today.";
            }
        }

        // Re-read the routine for today. A session-ending refusal ends the
        // session.
        public async Task ReloadDays(CancellationToken cancel = default) {
            // As in ReloadLived, the catch sees only session-ending failures.
            RequirePlaying();
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                await LoadDaysOnce(cancel).ConfigureAwait(false);
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                End(failure);
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // A problem here leaves the session usable: the personality simply is
        // not there until the player asks for it again.
        private async Task LoadPersonalityOnce(CancellationToken cancel)
        {
            PersonalityError = "";
            try {
                Personality = await client.GetBarsCharacterPersonality(
                    Player.accessToken, cancel).ConfigureAwait(false);
                PersonalityLoaded = true;
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    throw;
                }
                // PersonalityLoaded goes back to false on failure, while Personality keeps its
                // last value.
                PersonalityLoaded = false;
                PersonalityError = (string.IsNullOrEmpty(failure.Message)
                    ? "Your personality could not be loaded." : failure.Message) +
                    " Tap Reload personality.";
            }
        }

        // Keep a save in hand between answering and choosing.
        public void HoldCharacterDocument(string documentJson) {
            // An empty string is stored as null, so ChooseBase would then send null.
            CharacterDocumentJson = string.IsNullOrEmpty(documentJson) ? null : documentJson;
        }

        /// <summary>
        /// As ReloadLived, for the personality.
        /// </summary>
        public async Task ReloadPersonality(CancellationToken cancel = default) {
            RequirePlaying();
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                await LoadPersonalityOnce(cancel).ConfigureAwait(false);
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                End(failure);
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        /// <summary>
        /// Unlike the reloads, this handles ordinary failures itself, writing QuizError and
        /// mirroring it into Receipt.
        /// </summary>
        public async Task LoadQuiz(CancellationToken cancel = default) {
            RequirePlaying();
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            QuizError = "";
            try {
                Quiz = await client.GetBarsPersonalityQuiz(
                    Player.accessToken, cancel).ConfigureAwait(false);
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                QuizError = (string.IsNullOrEmpty(failure.Message)
                    ? "The situations could not be loaded." : failure.Message) +
                    " Tap Load the situations again.";
                Receipt = QuizError;
                ErrorCode = failure.code;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        /// <summary>
        /// Same handling as LoadQuiz, for the offered bases.
        /// </summary>
        public async Task LoadOffers(CancellationToken cancel = default) {
            RequirePlaying();
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            OffersError = "";
            try {
                Offers = await client.GetBarsPersonalityOffers(
                    Player.accessToken, cancel).ConfigureAwait(false);
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                OffersError = (string.IsNullOrEmpty(failure.Message)
                    ? "The bases could not be loaded." : failure.Message) +
                    " Tap Load the bases again.";
                Receipt = OffersError;
                ErrorCode = failure.code;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        public async Task AnswerQuiz(
            IReadOnlyDictionary<string, string> answers, CancellationToken cancel = default) {
            RequirePlaying();
            // At least one answer is required locally; the server judges their content.
            if (answers == null || answers.Count == 0) {
                await Refuse("Answer at least one situation.", "answers_required");
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                Personality = await client.AnswerBarsPersonalityQuiz(
                    Player.accessToken, answers, cancel).ConfigureAwait(false);
                PersonalityLoaded = true;
                Receipt = "Your personality is made from your answers.";
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                Receipt = failure.Message;
                ErrorCode = failure.code;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // The refusals are the server's own and surface as the reasons here
        // rather than as a failure.
        public async Task ChooseBase(string seed, CancellationToken cancel = default) {
            RequirePlaying();
            // The seed must be one of the loaded offers, so LoadOffers must have succeeded first.
            if (Offers == null ||
                !Offers.offers.Any(o => o.seed == seed)) {
                await Refuse("Choose one of the bases offered.", "base_not_offered");
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                // Sends the held character document. It may be null if HoldCharacterDocument was
                // never called or was given an empty string.
                Personality = await client.ChooseBarsPersonalityBase(
                    Player.accessToken, CharacterDocumentJson, seed, cancel)
                    .ConfigureAwait(false);
                PersonalityLoaded = true;
                Receipt = "Your personality is made from the base you chose.";
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                Receipt = failure.Message;
                ErrorCode = failure.code;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        public async Task RetryFriends(CancellationToken cancel = default)
        {
            RequirePlaying();
            // Only useful while the friends list is missing; a loaded list is refused.
            if (Friends != null) {
                await Refuse("Your friends list is already loaded.", "friends_loaded");
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                // LoadFriendsOnce stores ordinary failures in FriendsError, so only ending
                // failures reach the catch.
                await LoadFriendsOnce(cancel).ConfigureAwait(false);
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                End(failure);
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // An email the searcher chose themselves, typed and sent here.
        public async Task RequestFriendByEmail(string email, CancellationToken cancel = default)
        {
            RequirePlaying();
            // FriendNotice is cleared first, so a refusal never shows an old notice.
            FriendNotice = "";
            // NormalizedEmail is used only to validate; the email is sent as typed.
            if (BarsFriendsReader.NormalizedEmail(email) == null) {
                await Refuse("Enter a complete email address.", "invalid_email");
                return;
            }
            // Two calls in one command: the request, whose notice is kept, then a fresh friends
            // list. If the second call fails, FriendNotice already holds the first call's notice.
            await FriendCommand(async () => {
                FriendNotice = await client.RequestFriendByEmail(
                    Player.accessToken, email, cancel).ConfigureAwait(false);
                return await client.GetFriends(Player.accessToken, cancel)
                    .ConfigureAwait(false);
            });
        }

        /// <summary>
        /// The request must be incoming in the loaded list.
        /// </summary>
        public Task AcceptFriendRequest(string requestId, CancellationToken cancel = default) =>
            FriendListed(Friends?.incoming.Any(r => r.requestId == requestId) == true,
                "That request is no longer waiting.",
                () => client.AcceptFriendRequest(Player.accessToken, requestId, cancel));

        // Withdraw the request the player sent, or decline one that arrived.
        public Task DismissFriendRequest(string requestId, CancellationToken cancel = default) =>
            FriendListed(Friends?.incoming.Concat(Friends.outgoing)
                    .Any(r => r.requestId == requestId) == true,
                "That request is no longer waiting.",
                () => client.DismissFriendRequest(Player.accessToken, requestId, cancel));

        /// <summary>
        /// Only a listed friend can be removed.
        /// </summary>
        public Task RemoveFriend(string profileId, CancellationToken cancel = default) =>
            FriendListed(Friends?.friends.Any(f => f.profileId == profileId) == true,
                "That player is not on your friends list.",
                () => client.RemoveFriend(Player.accessToken, profileId, cancel));

        // A player already in the picture — a friend, or someone with a
        // request either way — may be blocked here.
        public Task BlockPlayer(string profileId, CancellationToken cancel = default) =>
            FriendListed(Friends != null &&
                    !Friends.blocked.Any(b => b.profileId == profileId) &&
                    Friends.friends.Concat(Friends.incoming.Select(r => r.profile))
                        .Concat(Friends.outgoing.Select(r => r.profile))
                        .Any(p => p.profileId == profileId),
                "Only a friend or a player with a request can be blocked here.",
                () => client.BlockPlayer(Player.accessToken, profileId, cancel));

        /// <summary>
        /// Only a blocked player can be unblocked.
        /// </summary>
        public Task UnblockPlayer(string profileId, CancellationToken cancel = default) =>
            FriendListed(Friends?.blocked.Any(b => b.profileId == profileId) == true,
                "That player is not blocked.",
                () => client.UnblockPlayer(Player.accessToken, profileId, cancel));

        /// <summary>
        /// The caller computes listed before this runs, and it is false when Friends is null. The
        /// not-loaded refusal is checked first, so it still wins in that case.
        /// </summary>
        private async Task FriendListed(bool listed, string refusal,
            Func<Task<BarsFriendsSnapshot>> send)
        {
            RequirePlaying();
            if (Friends == null) {
                await Refuse("Your friends list has not loaded yet.", "friends_not_loaded");
                return;
            }
            if (!listed) {
                await Refuse(refusal, "friend_not_listed");
                return;
            }
            await FriendCommand(send);
        }

        // Posts a letter to someone already in the contacts list — the server
        // answers the subject and the money rules over again, so the counts
        // the client shows are only the player's own estimate.
        public async Task SendMail(
            string recipientProfileId, string subject, string body,
            bool instant, int requestCredits = 0, CancellationToken cancel = default)
        {
            RequirePlaying();
            // Checks run in order: mail open, recipient a contact, non-blank subject and body, a
            // non-negative request, and a token for instant mail. The first failing check decides
            // the refusal.
            if (Mail == null || Mail.accountRequired) {
                await Refuse(MailNeedsAccount, "mail_needs_account");
                return;
            }
            if (!Mail.contacts.Any(c => c.profileId == recipientProfileId)) {
                await Refuse("That player is not on your contacts.", "mail_not_a_contact");
                return;
            }
            if (string.IsNullOrEmpty(subject) || subject.All(char.IsWhiteSpace)) {
                await Refuse("A letter needs a subject.", "mail_needs_subject");
                return;
            }
            if (string.IsNullOrEmpty(body) || body.All(char.IsWhiteSpace)) {
                await Refuse("A letter needs something in it.", "mail_needs_body");
                return;
            }
            if (requestCredits < 0) {
                await Refuse("A money request cannot be negative.", "mail_invalid_request");
                return;
            }
            // An instant letter needs at least one token in the wallet; a missing wallet counts as
            // 0.
            if (instant && (Game?.economy?.wallet?.instantMailTokens ?? 0) <= 0) {
                await Refuse(
                    "Instant mail needs a token. Standard mail takes one real hour.",
                    "mail_no_token");
                return;
            }
            // Subject and body are sent as typed, without trimming.
            await MailCommand(() => client.SendMail(
                Player.accessToken, MatchId,
                recipientProfileId, subject, body, instant, requestCredits, cancel));
        }

        public async Task ReadMail(string mailId, CancellationToken cancel = default)
        {
            RequirePlaying();
            if (Mail == null || Mail.accountRequired) {
                await Refuse(MailNeedsAccount, "mail_needs_account");
                return;
            }
            var message = Mail.inbox.FirstOrDefault(m => m.id == mailId);
            // A letter still in transit cannot be read.
            if (message == null || message.InTransit) {
                await Refuse("That letter has not arrived.", "mail_not_delivered");
                return;
            }
            if (message.readAt != null) {
                await Refuse("You have already read that letter.", "mail_already_read");
                return;
            }
            await MailCommand(() => client.MarkMailRead(
                Player.accessToken, MatchId, mailId, cancel));
        }

        public async Task AnswerMoneyRequest(
            string mailId, bool pay, CancellationToken cancel = default)
        {
            RequirePlaying();
            if (Mail == null || Mail.accountRequired) {
                await Refuse(MailNeedsAccount, "mail_needs_account");
                return;
            }
            // The letter must still allow a response to its money request.
            if (!Mail.inbox.Any(m => m.id == mailId && m.canRespondToRequest)) {
                await Refuse(
                    "That letter has no money request waiting for you.",
                    "mail_no_request");
                return;
            }
            await MailCommand(() => client.RespondMoneyRequest(
                Player.accessToken, MatchId, mailId, pay, cancel));
        }

        // Registers this device for reminders while the institution is open.
        // The platform decides where the token comes from; this refuses
        // without one.
        public async Task RegisterReminders(CancellationToken cancel = default)
        {
            RequirePlaying();
            // Registers the device's token while playing; a missing token is refused locally.
            var device = DeviceToken?.Invoke();
            if (string.IsNullOrEmpty(device)) {
                await Refuse(RemindersNeedDevice, "reminders_need_device");
                return;
            }
            await ReminderCommand(async () => {
                var configured = await client.RegisterPushToken(
                    Player.accessToken, device, cancel).ConfigureAwait(false);
                RemindersConfigured = configured;
                registeredToken = device;
            });
        }

        public async Task TestReminder(CancellationToken cancel = default)
        {
            RequirePlaying();
            // Requires a token registered in this session, either during the join or through
            // RegisterReminders.
            if (registeredToken == null) {
                await Refuse(RemindersNeedDevice, "reminders_need_device");
                return;
            }
            await ReminderCommand(async () => {
                var result = await client.RequestPushTest(Player.accessToken, cancel)
                    .ConfigureAwait(false);
                RemindersConfigured = result.configured;
                ReminderSummary = result.summary;
            });
        }

        public async Task ForgetReminders(CancellationToken cancel = default)
        {
            RequirePlaying();
            if (registeredToken == null) {
                await Refuse(RemindersNeedDevice, "reminders_need_device");
                return;
            }
            // The token is copied before the call, so the unregister names the token that was
            // registered even if the field changes meanwhile.
            var device = registeredToken;
            await ReminderCommand(async () => {
                await client.UnregisterPushToken(Player.accessToken, device, cancel)
                    .ConfigureAwait(false);
                registeredToken = null;
                RemindersConfigured = false;
                ReminderSummary = "";
            });
        }

        /// <summary>
        /// Shared wrapper for reminder calls. It bumps commandEdges and clears ConnectionError.
        /// Ending failures go to End; other failures and ArgumentException go to ErrorCode and
        /// ConnectionError.
        /// </summary>
        private async Task ReminderCommand(Func<Task> send)
        {
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                await send().ConfigureAwait(false);
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "The game service is temporarily unavailable."
                    : failure.Message;
            } catch (ArgumentException failure) {
                ErrorCode = "invalid_identifier";
                ConnectionError = failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        /// <summary>
        /// Runs a mail call, stores the message, then reloads the whole Game so mail and balances
        /// match the server. If the reload fails, its error is recorded while LastMail already
        /// holds the message.
        /// </summary>
        private async Task MailCommand(Func<Task<BarsMailMessage>> send)
        {
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var message = await send().ConfigureAwait(false);
                LastMail = message;
                ErrorCode = "";
                // A posted, answered or read letter lives on the game: the
                // mail and any balances that may have moved.
                Game = await client.GetLiveGame(
                    Player.accessToken, MatchId).ConfigureAwait(false);
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "The game service is temporarily unavailable."
                    : failure.Message;
            } catch (ArgumentException failure) {
                ErrorCode = "invalid_identifier";
                ConnectionError = failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        /// <summary>
        /// Like MailCommand, but the call itself returns the new friends snapshot, so no extra read
        /// is made here.
        /// </summary>
        private async Task FriendCommand(Func<Task<BarsFriendsSnapshot>> send)
        {
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                // Only the directory changes here — what the list became on
                // the server — never the game.
                Friends = await send().ConfigureAwait(false);
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "The game service is temporarily unavailable."
                    : failure.Message;
            } catch (ArgumentException failure) {
                ErrorCode = "invalid_identifier";
                ConnectionError = failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // Asks to be friends with someone on this server's board.
        public async Task RequestBarsFriend(BarsKnownResident resident, CancellationToken cancel = default)
        {
            RequirePlaying();
            // Only a resident that CanAddFriend accepts may be asked. The server's notice becomes
            // the receipt.
            if (!BarsFriendsReader.CanAddFriend(resident)) {
                await Refuse("Get to know that player before you send a friend request.",
                    "friend_not_offered");
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var notice = await client.RequestBarsFriend(
                    Player.accessToken, MatchId, resident.playerId, cancel).ConfigureAwait(false);
                Receipt = notice;
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "That friend request could not be sent." : failure.Message;
            } catch (ArgumentException failure) {
                ErrorCode = "invalid_identifier";
                ConnectionError = failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        /// <summary>
        /// Residents with a player id other than the player's own; an empty array when there is no
        /// Game.
        /// </summary>
        public BarsKnownResident[] EstateCandidates() =>
            Game?.residentDirectory
                .Where(r => r.playerId != null && r.playerId != Game.yourPlayerId)
                .ToArray() ?? Array.Empty<BarsKnownResident>();

        /// <summary>
        /// Names the estate's beneficiary. Null clears the choice and skips the candidate check.
        /// </summary>
        public async Task NameBeneficiary(string beneficiaryPlayerId, CancellationToken cancel = default) {
            RequirePlaying();
            var life = Game.life;
            if (life == null) {
                await Refuse("This institution does not keep estates.", "estate_not_kept");
                return;
            }
            // A dead character cannot change the beneficiary.
            if (!life.Alive) {
                await Refuse("This character has already died. Their estate is settled.", "deceased");
                return;
            }
            if (beneficiaryPlayerId != null &&
                EstateCandidates().All(r => r.playerId != beneficiaryPlayerId)) {
                await Refuse("Only a resident you have met here can inherit.", "beneficiary_not_offered");
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var game = await client.SetBarsBeneficiary(
                    Player.accessToken, MatchId, beneficiaryPlayerId, cancel).ConfigureAwait(false);
                Game = game;
                Receipt = beneficiaryPlayerId == null
                    ? "Nobody is named. The institution would dispose of your locker."
                    : "Saved. Your locker and money go to them.";
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "That resident could not be named." : failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // Ends the estate early, removing the settled character record.
        public async Task CloseEstate(CancellationToken cancel = default) {
            RequirePlaying();
            // Requires the life to record a death; a null life counts as still alive.
            if (Game.life?.deceased == null) {
                await Refuse("This character is still alive.", "still_alive");
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                await client.CloseBarsEstate(Player.accessToken, MatchId, cancel).ConfigureAwait(false);
                // Success tears the session down like End, but clears ErrorCode and writes its own
                // receipt. ConnectionError was already cleared above.
                SessionEnded = true;
                Stage = BarsOnlineStage.Disconnected;
                // The character is gone; there is nothing left to return to.
                Player = null;
                Ticket = null;
                Game = null;
                ErrorCode = "";
                Receipt = "The estate is closed. Join again to build somebody new.";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "The estate could not be closed." : failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        /// <summary>
        /// No commandEdges bump here. Any BarsOnlineException escaping LoadProfileAttempts is
        /// session-ending, so the catch ends the session.
        /// </summary>
        public async Task LoadCharacterProfile(CancellationToken cancel = default) {
            RequirePlaying();
            try {
                await LoadProfileAttempts(cancel).ConfigureAwait(false);
            } catch (BarsOnlineException failure) {
                End(failure);
            }
        }

        /// <summary>
        /// Tries up to ProfileLoadAttempts times with growing waits and returns at the first
        /// success. After the last failure it throws if that failure's code is session-ending;
        /// otherwise CharacterProfileError gets the message plus "Tap Retry profile."
        /// </summary>
        private async Task LoadProfileAttempts(CancellationToken cancel) {
            CharacterProfileError = "";
            BarsOnlineException last = null;
            for (int attempt = 0; attempt < ProfileLoadAttempts; attempt++) {
                try {
                    CharacterProfile = await client.GetBarsCharacterProfile(
                        Player.accessToken,
                        cancel).ConfigureAwait(false);
                    return;
                } catch (BarsOnlineException failure) {
                    // Only the last failure is judged, so a session-ending code on an earlier
                    // attempt gives way to a later ordinary one.
                    last = failure;
                }
                if (attempt < ProfileLoadAttempts - 1) {
                    // Attempt 0 waits 500 ms and attempt 1 waits 1000 ms; there is no wait after
                    // the final attempt.
                    await delay(ProfileRetryMillis * (attempt + 1), cancel).ConfigureAwait(false);
                }
            }
            if (Ends(last)) {
                throw last;
            }
            CharacterProfileError = (string.IsNullOrEmpty(last.Message)
                ? "Your global character profile could not be loaded."
                : last.Message) + " Tap Retry profile.";
        }

        /// <summary>
        /// Sets the permanent name. It is allowed at Naming during a join, and otherwise only while
        /// Playing.
        /// </summary>
        public async Task SetCharacterName(string draft, CancellationToken cancel = default) {
            bool naming = Stage == BarsOnlineStage.Naming;
            if (!naming) {
                RequirePlaying();
            }
            // Nothing is sent while the profile is not loaded.
            if (CharacterProfile == null) {
                await Refuse("Your Bars or Badge profile has not loaded yet.",
                    "character_profile_not_loaded");
                return;
            }
            // No rename once a name is set — the carried options are the
            // exception, and they are chosen, not typed.
            if (CharacterProfile.nameSet &&
                !CharacterProfile.carriedNames.Contains(draft)) {
                await Refuse("Your character name is already permanent.",
                    "character_name_locked");
                return;
            }
            // IsValidGlobal decides validity; the message spells out the rules to the player.
            if (!BarsCharacterNames.IsValidGlobal(draft)) {
                await Refuse(
                    "Choose a real in-world name other than New Arrival. Use 2–24 letters or numbers; spaces, apostrophes, hyphens, and periods are allowed.",
                    "character_name_invalid");
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                // The server's profile replaces the local one.
                CharacterProfile = await client.UpdateBarsCharacterProfile(
                    Player.accessToken, draft, cancel).ConfigureAwait(false);
                // When a game is open, SavedCharacter becomes a copy of the player's character
                // with the new name.
                if (Game?.characters?.yours != null)
                {
                    SavedCharacter = Game.characters.yours.Copy();
                    SavedCharacter.characterName = CharacterProfile.characterName;
                }
                Receipt = CharacterProfile.characterName + " is now your name in every online prison.";
                ErrorCode = "";
                // At Naming the join continues now with the stored role, and pendingRole is
                // cleared once EnterInstitution returns.
                if (naming) {
                    await EnterInstitution(pendingRole, cancel).ConfigureAwait(false);
                    pendingRole = "";
                }
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "Your global character name could not be saved." : failure.Message;
                // Stage leaves Naming only once CreateTicket succeeds, so a later entering failure
                // is also reported through Refused, and Disconnected is set if Ticket is null. A
                // failure before that point keeps Naming, so the player can try again.
                if (naming && Stage != BarsOnlineStage.Naming) {
                    Refused(failure);
                    if (Ticket == null) {
                        Stage = BarsOnlineStage.Disconnected;
                    }
                }
                return;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
            // Runs after the finally block has bumped commandEdges, so this refresh starts from
            // the final count and its result is kept. A naming join that reached Playing also
            // refreshes here.
            if (Stage == BarsOnlineStage.Playing && Game != null) {
                await Refresh(cancel).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Applies a preset to the account character once per institution. It returns at once when
        /// already applied, not Playing, or missing the preset, the profile or the character
        /// roster.
        /// </summary>
        public async Task SyncCharacter(BarsOnlineCharacter preset, CancellationToken cancel = default)
        {
            var profile = CharacterProfile;
            if (preset == null ||
                profile == null ||
                CharacterApplied ||
                Stage != BarsOnlineStage.Playing ||
                Game?.characters == null)
            {
                return;
            }

            // Up to three attempts. Each failure writes ConnectionError, and the waits between
            // attempts are 750 ms, then 1500 ms.
            for (int attempt = 0; attempt < CharacterSyncAttempts; attempt++) {
                try {
                    // An unnamed profile is named from the normalized preset name when that is
                    // valid and not reserved; otherwise the naming step is skipped.
                    var username = BarsCharacterNames.Normalized(preset.characterName);
                    if (!profile.nameSet &&
                        BarsCharacterNames.IsValid(username) &&
                        !BarsCharacterNames.IsReserved(username)) {
                        profile = await client.UpdateBarsCharacterProfile(
                            Player.accessToken, username, cancel).ConfigureAwait(false);
                        CharacterProfile = profile;
                    }
                    // With appearance already set, the account character is copied from Game. If
                    // Game holds none yet, the method stops without retrying and CharacterApplied
                    // stays false.
                    if (profile.appearanceSet)
                    {
                        if (Game.characters.yours == null) {
                            ConnectionError = "Your account-held character is waiting to sync.";
                            return;
                        }
                        SavedCharacter = Game.characters.yours.Copy();
                        SavedCharacter.characterName = profile.characterName;
                    }
                    else
                    {
                        // Otherwise the preset is saved as the appearance under the profile's
                        // name, and the returned roster replaces Game.characters.
                        var preview = preset.Copy();
                        preview.characterName = profile.characterName;
                        var roster = await client.SaveBarsCharacterAppearance(
                            Player.accessToken,
                            MatchId,
                            preview,
                            cancel).ConfigureAwait(false);
                        if (Game != null)
                        {
                            Game.characters = roster;
                        }
                        SavedCharacter = roster.yours;
                        // The profile is rebuilt locally with appearanceSet true; only the name
                        // and nameSet are carried into it.
                        profile = new BarsGlobalCharacterProfile {
                            characterName = profile.characterName,
                            nameSet = profile.nameSet,
                            appearanceSet = true
                        };
                        CharacterProfile = profile;
                    }
                    // Reached only after a successful attempt, and later calls then return at the
                    // first guard.
                    CharacterApplied = true;
                    ConnectionError = "";
                    return;
                } catch (Exception failure) when (
                    failure is BarsOnlineException || failure is BarsJsonException) {
                    // Ending codes tear the session down at once; a BarsJsonException or any other
                    // code is retried.
                    if (failure is BarsOnlineException onlineFailure && Ends(onlineFailure)) {
                        End(onlineFailure);
                        return;
                    }
                    ConnectionError = string.IsNullOrEmpty(failure.Message)
                        ? "Your account-held character is waiting to sync."
                        : failure.Message;
                }
                if (attempt < CharacterSyncAttempts - 1) {
                    await delay(CharacterSyncRetryMillis * (attempt + 1), cancel)
                        .ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Posts a green light on a target as a gang inmate. Every check runs locally before the
        /// request.
        /// </summary>
        public async Task PostGreenLight(string targetPlayerId, int rewardCredits,
            string reason, CancellationToken cancel = default) {
            RequirePlaying();
            var yours = Game.organizations?.yours;
            // Requires an organization of type "gang" and the Inmate role.
            if (yours == null || Game.career?.role != "Inmate" || yours.summary.type != "gang") {
                await Refuse("Green lights are posted by inmates in a gang.",
                    "green_light_not_in_gang");
                return;
            }
            // The target must be listed in Game.operations and belong to an organization other
            // than the player's own.
            var target = Game.operations?.targets.FirstOrDefault(
                t => t.playerId == targetPlayerId &&
                     t.organizationId != yours.summary.id);
            var trimmedReason = BarsOnlineContract.KotlinTrim(reason ?? "");
            if (target == null) {
                await Refuse("That player cannot be green-lit.",
                    "green_light_target_not_offered");
                return;
            }
            if (Array.IndexOf(GreenLightRewards, rewardCredits) < 0) {
                await Refuse("Choose a reward of 25, 50, 100 or 250 earned credits.",
                    "green_light_reward_not_offered");
                return;
            }
            // The length is checked on the trimmed reason, but the reason is sent untrimmed.
            // Example: "  no " trims to 2 characters and fails.
            if (trimmedReason.Length < 3 || trimmedReason.Length > 80) {
                await Refuse("A green light needs a reason of 3 to 80 characters.",
                    "green_light_reason_length");
                return;
            }
            // Commissary credits must cover the reward; no economy counts as unaffordable.
            if (Game.economy == null || Game.economy.wallet.commissaryCredits < rewardCredits) {
                await Refuse("You cannot cover that reward.", "green_light_not_affordable");
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var response = await client.PostBarsGreenLight(
                    Player.accessToken, MatchId, target.playerId, rewardCredits,
                    reason, cancel).ConfigureAwait(false);
                if (Game != null) {
                    // Only operations and economy are patched from the reply.
                    Game.operations = response.Item1;
                    Game.economy = response.Item2;
                }
                Receipt = "Green Light posted on " + target.displayName + " for " +
                          rewardCredits + " earned credits.";
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "That world action could not be completed." : failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        /// <summary>
        /// Sets the receipt and code for a local refusal, with no request and no commandEdges bump.
        /// </summary>
        private Task Refuse(string receipt, string code) {
            Receipt = receipt;
            ErrorCode = code;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Shared wrapper: the reply's organization state and economy replace those on Game, and
        /// notice becomes the receipt.
        /// </summary>
        private async Task OrganizationAction(Func<Task<(BarsOrganizationState, BarsEconomySummary)>> send,
                                              string notice) {
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var response = await send().ConfigureAwait(false);
                if (Game != null) {
                    Game.organizations = response.Item1;
                    Game.economy = response.Item2;
                }
                Receipt = notice;
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "That world action could not be completed." : failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        /// <summary>
        /// Same shape, for the economy-only replies from Buy and Equip.
        /// </summary>
        private async Task WorldAction(Func<Task<BarsEconomySummary>> send, string notice) {
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var response = await send().ConfigureAwait(false);
                if (Game != null) {
                    Game.economy = response;
                }
                Receipt = notice;
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "That world action could not be completed." : failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }
        /// <summary>
        /// Set by a successful RunSideHustle.
        /// </summary>
        public BarsHustleResolution LastHustle { get; private set; }

        /// <summary>
        /// Runs a side hustle action: start, sell or offload, each checked against Game.sideHustles
        /// before the request.
        /// </summary>
        public async Task RunSideHustle(
            string action,
            string hustleId = null,
            string productId = null,
            CancellationToken cancel = default) {
            RequirePlaying();
            var hustles = Game.sideHustles;
            // Fail honestly rather than pretend the door is closed when the
            // menu simply has not arrived yet.
            if (hustles == null) {
                Receipt = "The server has not sent the Side Hustles menu yet. Refresh the institution and try again.";
                ErrorCode = "hustles_not_shown";
                return;
            }
            if (action == "start") {
                var offered = hustles.hustles.FirstOrDefault(h => h.id == hustleId);
                // A hustle that is not listed or not available is refused, with its own reason
                // when it has one.
                if (offered == null || !offered.available) {
                    Receipt = offered == null || string.IsNullOrWhiteSpace(offered.reason)
                        ? "That side hustle is not open to you here." : offered.reason;
                    ErrorCode = "hustle_not_available";
                    return;
                }
            } else if (action == "sell") {
                // Selling needs the product held in positive quantity.
                if (!hustles.products.Any(p => p.id == productId && p.quantity > 0)) {
                    Receipt = "You are not holding that to sell.";
                    ErrorCode = "product_not_held";
                    return;
                }
            } else if (action == "offload") {
                // Offloading needs a broker in the room.
                if (hustles.broker == null) {
                    Receipt = "There is no broker in this room.";
                    ErrorCode = "broker_not_here";
                    return;
                }
            } else {
                Receipt = "That is not a side hustle action.";
                ErrorCode = "hustle_action_unknown";
                return;
            }

            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                // Game.version goes with the request. hustleId is sent only for start and
                // productId only for sell.
                var resolution = await client.RunBarsSideHustle(
                    Player.accessToken,
                    MatchId,
                    action,
                    Game.version,
                    action == "start" ? hustleId : null,
                    action == "sell" ? productId : null,
                    cancel).ConfigureAwait(false);
                Game = resolution.game;
                LastHustle = resolution;
                // The notice is preferred; a blank notice falls back to the headline.
                Receipt = string.IsNullOrWhiteSpace(resolution.notice)
                    ? resolution.headline
                    : resolution.notice;
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                Receipt = string.IsNullOrEmpty(failure.Message)
                    ? "That side hustle could not be completed." : failure.Message;
                // A version the client already moved past means the menu it
                // acted from is no longer the world's — refresh, do not guess.
                if (failure.code == "stale_version") {
                    // Only the "stale_version" code triggers this reload, and a failed reload
                    // keeps the shown Game.
                    try {
                        Game = await client.GetLiveGame(Player.accessToken, MatchId, cancel)
                            .ConfigureAwait(false);
                    } catch (BarsOnlineException) {
                        // Leave what is shown; the next refresh will do better.
                    }
                }
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // Files a sick-call slip, once a day while sick call is open.
        public async Task SickCall(CancellationToken cancel = default) {
            RequirePlaying();
            // Refused when health is missing, sick call is closed, or a slip has already been
            // filed today.
            if (Game.health == null || !Game.health.sickCallAvailable ||
                Game.health.sickCallFiledToday) {
                Receipt = "Sick call is not open to you right now.";
                ErrorCode = "sick_call_not_open";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var game = await client.SubmitBarsSickCall(
                    Player.accessToken, MatchId, cancel).ConfigureAwait(false);
                Game = game;
                // The receipt is the new Game's last sick-call summary, or a default.
                Receipt = Game.health?.lastSickCallSummary ?? "Your sick-call slip is in.";
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "The slip could not be filed." : failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        /// <summary>
        /// Builds a room resolution for a fight that is final when its relationship note could not
        /// be linked. It uses the operation's game or reloads one, and a failed reload throws from
        /// here.
        /// </summary>
        private async Task<BarsRoomActionResolution> CompletedCombatWithoutLink(
            BarsOperationResolution operation,
            BarsKnownResident resident,
            BarsPersonAction action,
            BarsOnlineException failure,
            CancellationToken cancel) {
            var game = operation.game ?? await client.GetLiveGame(
                Player.accessToken, MatchId, cancel).ConfigureAwait(false);
            // A null message is treated as empty.
            var detail = failure.Message ?? "";
            // The failure text is appended with its first letter lowered. Example: "Version
            // conflict" gives "...could not be linked because version conflict". An empty message
            // leaves the sentence ending in "because ".
            return new BarsRoomActionResolution {
                game = game,
                accepted = operation.result.success,
                displayName = resident.displayName,
                actionType = action.id,
                tactical = operation.result.combatResolution,
                summary = "The fight and its vital consequences are already final. " +
                          "The optional relationship note could not be linked because " +
                          (detail.Length == 0
                              ? ""
                              : char.ToLowerInvariant(detail[0]) + detail.Substring(1))
            };
        }

        // Any open exchange may be answered; the answer names its incident by
        // its server identifier, so it can only be answered once.
        public async Task Respond(string incidentId, string response,
                                  CancellationToken cancel = default) {
            // Answers an incoming interaction incident, which must be listed and still open.
            RequirePlaying();
            var incident = Game.interactionIncidents.incoming
                .FirstOrDefault(i => i.id == incidentId);
            if (incident == null || !incident.canRespond) {
                Receipt = "That interaction is not waiting for your answer.";
                ErrorCode = "incident_not_open";
                return;
            }
            // Lower-cased before matching the incident's options, so "Accept" matches "accept".
            var answer = (response ?? "").ToLowerInvariant();
            if (Array.IndexOf(incident.responseOptions, answer) < 0) {
                Receipt = "That answer is not offered for this interaction.";
                ErrorCode = "response_not_offered";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var resolution = await client.RespondBarsInteractionIncident(
                    Player.accessToken, MatchId, incident.id,
                    answer, cancel).ConfigureAwait(false);
                Game = resolution.game;
                LastIncidentResponse = resolution.incident;
                Receipt = resolution.incident.summary;
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                Receipt = string.IsNullOrEmpty(failure.Message)
                    ? "That response could not be recorded." : failure.Message;
                // The answer either missed the window or collided with
                // another check; what is open now is whatever the box says.
                try {
                    // After any non-ending failure, Game is reloaded; a failed reload is ignored.
                    Game = await client.GetLiveGame(Player.accessToken, MatchId, cancel)
                        .ConfigureAwait(false);
                } catch (BarsOnlineException) { }
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        /// <summary>
        /// Answers a cell write-up. BarsCellWriteUpText decides locally whether the answer is
        /// refused, and with which code and text.
        /// </summary>
        public async Task AnswerCellWriteUp(string writeUpId, string response,
                                  CancellationToken cancel = default) {
            RequirePlaying();
            // Lower-cased before both the check and the request.
            var answer = (response ?? "").ToLowerInvariant();
            if (BarsCellWriteUpText.Refused(
                    Game.cellWriteUps, writeUpId, answer, out var refusalCode,
                    out var refusal)) {
                ErrorCode = refusalCode;
                Receipt = refusal;
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                Game = await client.RespondBarsCellWriteUp(
                    Player.accessToken, MatchId, writeUpId, answer, cancel)
                    .ConfigureAwait(false);
                // The receipt is built from the answer word, not from the server's reply.
                Receipt = BarsCellWriteUpText.Answered(answer);
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                Receipt = string.IsNullOrEmpty(failure.Message)
                    ? "That answer could not be recorded." : failure.Message;
                // The server's box is the truth, so show that.
                try {
                    Game = await client.GetLiveGame(Player.accessToken, MatchId, cancel)
                        .ConfigureAwait(false);
                } catch (BarsOnlineException) { }
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // No local save: the choice lives on the server's account.
        public async Task SetResponseDefaults(string lowRisk, string mediumRisk,
                                              string highRisk,
                                              CancellationToken cancel = default) {
            // Each of the three must exactly match an InteractionResponses word. Unlike Respond,
            // nothing is lower-cased here, so "Accept" is refused.
            RequirePlaying();
            if (Array.IndexOf(InteractionResponses, lowRisk) < 0 ||
                Array.IndexOf(InteractionResponses, mediumRisk) < 0 ||
                Array.IndexOf(InteractionResponses, highRisk) < 0) {
                Receipt = "Choose accept, refuse, counter or report for each risk.";
                ErrorCode = "invalid_incident_default";
                return;
            }
            Interlocked.Increment(ref commandEdges);
            ConnectionError = "";
            try {
                var game = await client.SetBarsInteractionDefaults(
                    Player.accessToken,
                    MatchId,
                    new BarsInteractionResponseDefaults {
                        lowRisk = lowRisk,
                        mediumRisk = mediumRisk,
                        highRisk = highRisk
                    },
                    cancel).ConfigureAwait(false);
                Game = game;
                // The receipt echoes the three chosen words, low risk first.
                Receipt = "Low-risk: " + lowRisk + ". " +
                          "Medium-risk: " + mediumRisk + ". " +
                          "High-risk: " + highRisk + ".";
                ErrorCode = "";
            } catch (BarsOnlineException failure) {
                if (Ends(failure)) {
                    End(failure);
                    return;
                }
                ErrorCode = failure.code;
                ConnectionError = string.IsNullOrEmpty(failure.Message)
                    ? "Saved responses could not be updated." : failure.Message;
            } finally {
                Interlocked.Increment(ref commandEdges);
            }
        }

        // Supplies this device's notification token; null where the device
        // gives none.
        public static Func<string> DeviceToken = () => null;
    }
}
