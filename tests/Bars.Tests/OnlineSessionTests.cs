/*
 * Runs BarsOnlineSession end to end against a BarsServer.StandIn started on a free port for each
 * test, with BarsHttpClientTransport carrying the calls. The constructor starts that server,
 * points the identity issuer and server list environment variables at it and fixes the device
 * token; Dispose stops the server and the transport. SignIn runs the loopback browser flow through
 * a shared HttpClient, and Join turns a token into a playing session. Tests then call session
 * methods and check Receipt, ErrorCode, Stage and the fields of Game. Between turns,
 * world.NextWindow advances the server's decision window, and Refresh reads the game again.
 */
using Bars.Online;
using Xunit;

namespace Bars.Tests
{
    /// <summary>
    /// The online session's jobs, driven over BarsOnlineClient and BarsHttpClientTransport against the
    /// server stand-in (stubs/BarsServer), started for each test on a free port.
    /// </summary>
    public class OnlineSessionTests : IDisposable
    {
        /// <summary>
        /// The false, empty password and null list contrast with the yard server in the server-list
        /// test, which passes true, a password and the list address.
        /// </summary>
        readonly BarsServer.StandIn world = new BarsServer.StandIn(BarsServer.StandIn.FreePort(), false, "", null);
        readonly BarsHttpClientTransport transport = new BarsHttpClientTransport();
        /// <summary>
        /// Static so the Player writer can reach it; it plays the browser's part in every sign-in.
        /// </summary>
        static readonly HttpClient Browser = new HttpClient();

        public OnlineSessionTests()
        {
            // The constructor cannot await, so the server start is waited on synchronously before
            // its address is used.
            world.Start().GetAwaiter().GetResult();
            // Environment variables are process-wide, so each test rewrites them to point at its
            // own server's identity issuer and server list.
            Environment.SetEnvironmentVariable("BARS_IDENTITY_ISSUER", world.BaseUrl + "/id");
            Environment.SetEnvironmentVariable("BARS_SERVER_LIST", world.BaseUrl + "/servers");
            // Every session gets the same fixed device token.
            BarsOnlineSession.DeviceToken = () => "device-token-1";
        }

        public void Dispose()
        {
            world.Dispose();
            transport.Dispose();
        }

        /// <summary>
        /// Real wall-clock time, passed to each session as its clock.
        /// </summary>
        static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        BarsOnlineClient Client(string url = null) => new BarsOnlineClient(url ?? world.BaseUrl, transport, true);

        BarsOnlineSession Session(string url = null) => new BarsOnlineSession(Client(url), Now);

        /// <summary>The loopback sign-in, with the browser's part played by an HttpClient that follows the redirect.</summary>
        static async Task<string> SignIn(string email = null)
        {
            // The wait for the redirect starts before the browser request, so the listener is
            // ready when the authorization page redirects; a login hint ties the account to an
            // email that friend requests can find.
            using var signIn = BarsIdentitySignIn.StartLoopback();
            var redirect = signIn.WaitForLoopbackRedirect();
            await Browser.GetAsync(signIn.AuthorizationUrl + (email == null ? "" : "&login_hint=" + Uri.EscapeDataString(email)));
            return (await signIn.Exchange(signIn.Complete(await redirect))).accessToken;
        }

        /// <summary>
        /// Signs in fresh unless a token is given, which lets a test bring back the same account;
        /// it asserts that the session reaches Playing.
        /// </summary>
        async Task<BarsOnlineSession> Join(string name = "Ann Reed", string role = "Inmate", string token = null)
        {
            var session = Session();
            await session.JoinWithAccount(token ?? await SignIn(), "windows", role, new BarsOnlineCharacter { characterName = name });
            Assert.Equal(BarsOnlineStage.Playing, session.Stage);
            return session;
        }

        [Fact]
        public async Task SignInCompletesThroughTheLoopbackRedirectAndACodeIsGoodOnce()
        {
            using var signIn = BarsIdentitySignIn.StartLoopback();
            var redirect = signIn.WaitForLoopbackRedirect();
            using var preconnect = new System.Net.Sockets.TcpClient();   // a browser's connection that never sends a request
            // The sign-in must still finish while this idle connection stays open.
            await preconnect.ConnectAsync("127.0.0.1", signIn.LoopbackPort);
            await Browser.GetAsync(signIn.AuthorizationUrl);
            var code = signIn.Complete(await redirect);
            Assert.True((await signIn.Exchange(code)).accessToken.Length >= 32);
            // A second exchange of the same code is refused as already used.
            var again = await Assert.ThrowsAsync<BarsIdentityException>(() => signIn.Exchange(code));
            Assert.Contains("already used", again.Message);
        }

        [Fact]
        public async Task AnAccountWithoutANameIsNamedThenPlays()
        {
            var session = Session();
            // Joining without a character leaves the session at Naming until a name is set.
            await session.JoinWithAccount(await SignIn(), "windows", "Inmate");
            Assert.Equal(BarsOnlineStage.Naming, session.Stage);
            await session.SetCharacterName("Ann Reed");
            Assert.Equal(BarsOnlineStage.Playing, session.Stage);
            Assert.Equal(("Ann Reed", "North Ridge"), (session.CharacterProfile.characterName, session.Game.institution.name));
        }

        [Fact]
        public async Task ASelfHostedServerFromTheListIsJoinedWithAPassFromTheWorldAndItsPassword()
        {
            // Self-hosted, password-protected and listed at OurList, so it is the one listed entry
            // that needs a password.
            using var yard = new BarsServer.StandIn(BarsServer.StandIn.FreePort(), true, "letmein", BarsServerList.OurList);
            await yard.Start();
            var listed = BarsServerList.Servers(BarsBoundedJson.Parse(await Browser.GetStringAsync(BarsServerList.OurList), new BarsJsonLimits()));
            var entry = Assert.Single(listed, s => s.passwordRequired);
            var token = await SignIn();
            // Sessions point at the listed server but get a client for the main world, where the
            // pass is obtained; a wrong password ends in wrong_password and Disconnected.
            var wrong = Session(entry.url);
            wrong.ServerPassword = "guess";
            await wrong.JoinSelfHosted(Client(), token, "windows", "Inmate", new BarsOnlineCharacter { characterName = "Ann Reed" });
            Assert.Equal(("wrong_password", BarsOnlineStage.Disconnected), (wrong.ErrorCode, wrong.Stage));
            var right = Session(entry.url);
            right.ServerPassword = "letmein";
            await right.JoinSelfHosted(Client(), token, "windows", "Inmate", new BarsOnlineCharacter { characterName = "Ann Reed" });
            Assert.Equal(BarsOnlineStage.Playing, right.Stage);
            Assert.Equal("Self-hosted yard", right.Game.institution.name);
        }

        [Fact]
        public async Task ATurnIsFiledOncePerWindow()
        {
            var session = await Join();
            // Refresh first, so the version read is current.
            await session.Refresh();
            var version = session.Game.version;
            // A filed turn marks the window used and raises the game version by one; a second turn
            // in the same window is refused, and actionsTaken stays at one.
            await session.FileAction("work");
            Assert.True(session.Game.decisionWindow.actedThisWindow);
            Assert.Equal(version + 1, session.Game.version);
            await session.FileAction("rest");
            Assert.Equal("action_window_already_used", session.ErrorCode);
            Assert.Equal(1, session.Game.career.actionsTaken);
        }

        [Fact]
        public async Task AnAnswerOnAStaleVersionIsRefusedAndTheGameIsReadAgain()
        {
            var ann = await Join();
            var bo = await Join("Bo Kent");
            // Bo's turn raises the shared version, so Ann's answer on the older version is refused
            // and her game is read again up to Bo's version.
            await bo.FileAction("rest");
            await ann.FileAction("work");
            Assert.Equal("version_conflict", ann.ErrorCode);
            Assert.Equal(bo.Game.version, ann.Game.version);
        }

        [Fact]
        public async Task ThePlayerTravelsByARouteAndWalksInTheRoom()
        {
            var session = await Join();
            // Travel takes the route token of the yard option; Walk then moves within the room,
            // with y checked to three places.
            await session.Travel(session.Game.movementOptions.Single(m => m.locationId == "yard-main").routeToken);
            Assert.Equal("You arrived at Yard.", session.Receipt);
            await session.Walk(new BarsRoomPoint { x = 0.2f, y = 0.8f });
            Assert.Equal("Ann Reed crossed the yard.", session.Receipt);
            Assert.Equal(0.8f, session.Game.roomSimulation.yourPosition.y, 3);
        }

        [Fact]
        public async Task TalkingToSomeoneIsAnsweredAndTheRoomReactsToIt()
        {
            var ann = await Join();
            var bo = await Join("Bo Kent");
            // Ann refreshes so that Bo, who joined after her, is in her resident directory; his
            // resident id is found by his player id.
            await ann.Refresh();
            await ann.Interact(ann.Game.residentDirectory.Single(r => r.playerId == bo.Game.yourPlayerId).id, "talk");
            Assert.Equal("You talked to Bo Kent.", ann.Receipt);
            await bo.Refresh();
            // Bo refreshes to see the incoming incident; Accept comes back as accept, and after he
            // watches, none of the live event's options is enabled.
            await bo.Respond(bo.Game.interactionIncidents.incoming.Single().id, "Accept");
            Assert.Equal("accept", bo.LastIncidentResponse.response);
            await bo.React(bo.Game.roomSimulation.liveEvent.id, "watch");
            Assert.Equal("watch", bo.LastReaction.reactionId);
            Assert.DoesNotContain(bo.Game.roomSimulation.liveEvent.options, o => o.enabled);
        }

        [Fact]
        public async Task AnItemIsBoughtWornAndTakenOffAndAToolIsGot()
        {
            var session = await Join();
            // Buying leaves 75 credits and the lighter costs 6, leaving 69; take-off is found on
            // the wardrobe page after a refresh.
            await session.Buy("grey-sweats");
            Assert.Equal(75, session.Game.economy.wallet.commissaryCredits);
            await session.Equip("grey-sweats");
            Assert.Equal("grey-sweats", session.Game.economy.equippedOutfitId);
            await session.Refresh();
            await session.WardrobeAction(session.WardrobePage().lines.Single(l => l.action?.action == "take-off").action);
            Assert.Equal("Wearing issue clothing.", session.Receipt);
            await session.IntoxicantAction("get-paraphernalia", "lighter");
            Assert.Equal(("You got Lighter for 6 credits.", 69), (session.Receipt, session.Game.economy.wallet.commissaryCredits));
        }

        [Fact]
        public async Task ASideHustleMakesAProductThatSells()
        {
            var session = await Join();
            // Named arguments pick the hustle to start and the product to sell; one pressed
            // laundry is made, and selling it brings the wallet to 105.
            await session.RunSideHustle("start", hustleId: "laundry-service");
            Assert.Equal(1, session.Game.sideHustles.products.Single(p => p.id == "pressed-laundry").quantity);
            await session.RunSideHustle("sell", productId: "pressed-laundry");
            Assert.Equal(105, session.Game.economy.wallet.commissaryCredits);
        }

        [Fact]
        public async Task AnAssignmentIsTakenAndThePlayerIsTransferred()
        {
            var session = await Join();
            await session.SetAssignment("kitchen");
            Assert.Equal("Assigned to Kitchen.", session.Receipt);
            // The only transfer option's match id becomes the session's match, and the institution
            // changes to South Fork.
            var target = session.Game.transferOptions.Single();
            await session.Transfer(target.matchId);
            Assert.Equal((target.matchId, "South Fork"), (session.MatchId, session.Game.institution.name));
        }

        [Fact]
        public async Task AGangIsFoundedJoinedByInvitationAndPostsAGreenLight()
        {
            var ann = await Join();
            var bo = await Join("Bo Kent");
            var cy = await Join("Cy Moss");
            await ann.Refresh();
            await ann.CreateOrganization("Yard Dogs");
            await ann.Invite(bo.Game.yourPlayerId);
            await bo.Refresh();
            // Bo refreshes to see the invitation; accepting it makes a gang of two.
            await bo.AnswerInvitation(bo.Game.organizations.invitations.Single().id, true);
            Assert.Equal(2, bo.Game.organizations.yours.summary.memberCount);
            // Posting a 50-credit green light on Cy leaves Ann with 50 credits.
            await ann.PostGreenLight(cy.Game.yourPlayerId, 50, "Owes the yard");
            Assert.Equal(("Cy Moss", 50), (ann.Game.operations.greenLights.Single().targetName, ann.Game.economy.wallet.commissaryCredits));
        }

        [Fact]
        public async Task LifeOutsideStaffHobbyCraftAndAppointmentsTakeTheirPagesActions()
        {
            var officer = await Join("Dee Hart", "Officer");
            var inmate = await Join();
            // Each page's action is picked from its lines by action name or label; the outside
            // page takes two arguments, here null and null, or on-time and an empty array.
            await officer.OfficerLifeAction(officer.OfficerOutsidePage(null, null).lines.First(l => l.action?.action == "household").action);
            Assert.Equal("At home. Somebody is waiting for you at home.", officer.Receipt);
            await inmate.StaffConductAction(inmate.StaffConductPage().lines.First(l => l.action?.action == "approach").action);
            Assert.Equal("Staff. You tried small favour with Dee Hart.", inmate.Receipt);
            await inmate.HobbyCraftAction(new BarsLiveCraftAction { action = "enroll" });
            Assert.True(BarsLiveHobbyCraftReader.Read(inmate.Game.raw).enrolled);
            await inmate.AppointmentAction("request", "medical");
            Assert.Equal("Medical", inmate.AppointmentsPage().queue.Single().title);
            await officer.OfficerLifeAction(officer.OfficerOutsidePage("on-time", new string[0]).lines.First(l => l.action?.label == "Drive in").action);
            // LastMoment windows, one fewer than the overtime test's full day, followed by one
            // turn, bring the officer home to the evening window.
            for (int moment = 0; moment < BarsLiveOfficerHomeReader.LastMoment; moment++) world.NextWindow();
            await officer.Refresh();
            await officer.FileAction("work");
            Assert.Equal(BarsLiveHomeWindow.Evening, BarsLiveOfficerHomeReader.Read(officer.Game).window);
        }

        [Fact]
        public async Task ResearchRaisesTheCourtReleaseShareAFilingTooEarlyIsRefusedAndACallBringsTheContactCloser()
        {
            var inmate = await Join();
            var before = BarsLiveLifeReader.Read(inmate.Game);
            // A judicial review filed before the case is complete is refused with
            // life_action_not_offered.
            await inmate.FileLifeAction("file-judicial-review");
            Assert.Equal(("The legal case is not complete.", "life_action_not_offered"), (inmate.Receipt, inmate.ErrorCode));
            await inmate.FileLifeAction("law-library-research");
            Assert.True(BarsLiveLifeReader.Read(inmate.Game).longHorizon.legalReleaseProgress > before.longHorizon.legalReleaseProgress);
            // A new window is needed before the next life action, because only one turn is allowed
            // per window.
            world.NextWindow();
            await inmate.Refresh();
            // The contact's label comes from the snapshot taken before any action, and the call
            // must raise that contact's relationship.
            var contact = before.goalsAndFamily.familyActions.Single(a => a.key == "family-call").contactLabel;
            await inmate.FileLifeAction("family-call");
            Assert.True(BarsLiveLifeReader.Read(inmate.Game).goalsAndFamily.familyContacts.Single(c => c.label == contact).relationship
                        > before.goalsAndFamily.familyContacts.Single(c => c.label == contact).relationship);
        }

        [Fact]
        public async Task AnOfficerWorksOvertimeOnARosteredDayOffAndAWorkingDayWithoutADriveInIsANoCallNoShow()
        {
            var officer = await Join("Dee Hart", "Officer");
            await officer.OfficerLifeAction(officer.OfficerOutsidePage(null, null).lines.First(l => l.action?.action == "household").action);
            // One day is LastMoment plus one windows, followed by a refresh.
            async Task NextDay()
            {
                for (int moment = 0; moment <= BarsLiveOfficerHomeReader.LastMoment; moment++) world.NextWindow();
                await officer.Refresh();
            }
            BarsLiveOfficerLife week;
            // On each working day the officer drives in on time, until a rostered day off comes
            // up.
            while (!(week = BarsLiveOfficerLifeReader.Read(officer.Game)).rosteredOffToday)
            {
                await officer.OfficerLifeAction(officer.OfficerOutsidePage("on-time", new string[0]).lines.First(l => l.action?.label == "Drive in").action);
                await NextDay();
            }
            // The overtime key is read from the day-off state; the remaining days off then pass,
            // and one working day goes by with no drive-in, counting as a no-call no-show.
            await officer.FileLifeAction(week.overtime.key);
            Assert.StartsWith("Overtime today", BarsLiveOfficerLifeText.TileLine(BarsLiveOfficerLifeReader.Read(officer.Game)));
            while (BarsLiveOfficerLifeReader.Read(officer.Game).rosteredOffToday) await NextDay();
            await NextDay();
            Assert.Equal(1, BarsLiveOfficerLifeReader.Read(officer.Game).attendance.noCallNoShows);
        }

        [Fact]
        public async Task AWriteUpForTamperingIsAnsweredAndARequestedAppointmentIsAttendedWhenALaterWindowCallsIt()
        {
            var inmate = await Join();
            // Tampering with the dayroom bench opens one write-up while the discipline count stays
            // at 0 of 10.
            await inmate.FixtureAction(BarsOnlineSession.TamperFixture, "dayroom-bench", "Bench", "furniture");
            var life = BarsLiveLifeReader.Read(inmate.Game);
            Assert.Equal(("Record - 1 write-up open", "Discipline 0 of 10"), (BarsLiveLifeText.RecordTileTitle(life), BarsLiveLifeText.RecordTileLine(life)));
            await inmate.AnswerCellWriteUp(life.cellWriteUps.open.Single().id, "own-up");
            Assert.Equal("own-up", inmate.Game.cellWriteUps.open.Single().yourResponse);
            await inmate.AppointmentAction("request", "medical");
            // A requested appointment is not called in the same window; after the next window, the
            // called id can be attended.
            Assert.Equal("", inmate.AppointmentsPage().calledId);
            world.NextWindow();
            await inmate.Refresh();
            await inmate.AppointmentAction("attend", inmate.AppointmentsPage().calledId);
            Assert.Equal("Medical. You went to the clinic when your name was called.", inmate.Receipt);
        }

        [Fact]
        public async Task FriendsExchangeMailWithAMoneyRequestAndRemindersAreTestedAndForgotten()
        {
            var ann = await Join();
            // Bo signs in with an email so Ann can find him by it; his first join creates his
            // character before the request is sent.
            var boToken = await SignIn("bo@bars.test");
            await Join("Bo Kent", token: boToken);
            await ann.RequestFriendByEmail("bo@bars.test");
            // The list is read on arrival, so Bo sees the request when he comes back.
            var bo = await Join("Bo Kent", token: boToken);
            await bo.AcceptFriendRequest(bo.Friends.incoming.Single().requestId);
            await bo.Refresh();
            // Bo's mail carries a money request for 10; Ann accepting it pays 10, leaving her 90.
            await bo.SendMail(ann.Player.profileId, "Stamps", "Can you spare ten?", true, 10);
            await ann.Refresh();
            await ann.ReadMail(ann.Mail.inbox.Single().id);
            await ann.AnswerMoneyRequest(ann.Mail.inbox.Single().id, true);
            Assert.Equal(90, ann.Game.economy.wallet.commissaryCredits);
            // A test reminder is queued, then forgetting reminders leaves none configured.
            await ann.TestReminder();
            Assert.StartsWith("1 test reminder(s) queued", ann.ReminderSummary);
            await ann.ForgetReminders();
            Assert.False(ann.RemindersConfigured);
        }

        [Fact]
        public async Task TheCharacterIsSavedAndThePersonalityMadeFromAnswersThenABase()
        {
            var session = await Join();
            // Saving a height marks the appearance as set.
            await session.SyncCharacter(new BarsOnlineCharacter { characterName = "Ann Reed", heightCm = 181 });
            Assert.Equal((181, true), (session.SavedCharacter.heightCm, session.CharacterProfile.appearanceSet));
            await session.LoadQuiz();
            // Only the first situation is answered, with comply, and the personality's source
            // becomes quiz; choosing the second offer's seed then makes it the personality's seed.
            await session.AnswerQuiz(new Dictionary<string, string> { [session.Quiz.raw.Array("situations")[0].String("id")] = "comply" });
            Assert.Equal("quiz", session.Personality.raw.String("source"));
            await session.LoadOffers();
            await session.ChooseBase(session.Offers.offers[1].seed);
            Assert.Equal(session.Offers.offers[1].seed, session.Personality.raw.String("seed"));
        }

        [Fact]
        public async Task TheNamedBeneficiaryInheritsAndTheDeadCharactersEstateIsClosed()
        {
            var ann = await Join();
            var bo = await Join("Bo Kent");
            // Bo names Ann before the fights; after Ann fights him twice her wallet stands at 200,
            // and Bo closing his estate then ends his session.
            await bo.NameBeneficiary(ann.Game.yourPlayerId);
            await ann.Refresh();
            var boThere = ann.Game.residentDirectory.Single(r => r.playerId == bo.Game.yourPlayerId).id;
            await ann.Interact(boThere, "fight");
            await ann.Interact(boThere, "fight");
            Assert.Equal(200, ann.Game.economy.wallet.commissaryCredits);
            await bo.Refresh();
            await bo.CloseEstate();
            Assert.Equal((true, BarsOnlineStage.Disconnected), (bo.SessionEnded, bo.Stage));
        }

        [Fact]
        public async Task ALostConnectionReachesTheSessionAsTheContractsMessage()
        {
            var session = await Join();
            // Disposing the world server cuts the connection, and the refresh reports the
            // contract's connection-lost message.
            world.Dispose();
            await session.Refresh();
            Assert.Equal(BarsOnlineGame.ConnectionLostMessage, session.ConnectionError);
        }

        /// <summary>The player at the start's text front end: opens the sign-in address it prints, as a browser would.</summary>
        sealed class Player : StringWriter
        {
            /// <summary>
            /// Writes each line, then fires an unawaited browser request at any printed sign-in
            /// address so the loopback sign-in completes.
            /// </summary>
            public override void WriteLine(string value)
            {
                base.WriteLine(value);
                if (value.StartsWith("Sign in at ")) _ = Browser.GetAsync(value["Sign in at ".Length..]);
            }
        }

        [Fact]
        public async Task TheStartsOnlineModeSignsInJoinsFromTheListNamesAndFilesATurn()
        {
            // The typed script joins the first listed server, picks a role and a name, files two
            // turns in one window, tries an unknown call and quits; --record writes a transcript
            // into the temporary folder.
            var save = Directory.CreateTempSubdirectory("bars-online").FullName;
            var said = new Player();
            var typed = new StringReader("join 1\nrole Inmate\nname Ann Reed\nFileAction work\nFileAction rest\nNoSuchCall\nquit\n");
            Assert.Equal(0, await BarsProgram.Online(new[] { "--record", Path.Combine(save, "transcript.json") }, typed, said, save));
            var lines = said.ToString().Split('\n');
            // Listed servers print numbered, the second turn reports action_window_already_used,
            // the unknown call prints the usage line, and the transcript holds the answers POST.
            Assert.Contains(lines, line => line.StartsWith("1. ") && line.EndsWith(world.BaseUrl));
            Assert.Contains("stage Naming; " + BarsOnlineSession.NamingPrompt, lines);
            Assert.Contains("stage Playing; You are in the institution.", lines);
            Assert.Contains(lines, line => line.StartsWith("stage Playing; ") && line.EndsWith("; error action_window_already_used"));
            Assert.Contains(lines, line => line.StartsWith("a line calls the session by method name"));
            Assert.Contains(BarsOnlineTranscript.Read(File.ReadAllText(Path.Combine(save, "transcript.json"))), exchange => exchange.path.EndsWith("/answers"));
        }

        [Fact]
        public async Task TheStartsOnlineModePrintsWhatEachCallSetAndWhatALoadFetched()
        {
            // Bo is joined first, with an email, so the friend request by email has someone to
            // reach.
            await Join("Bo Kent", token: await SignIn("bo@bars.test"));
            var said = new Player();
            // Warden is refused with a prompt, a bad email does not stop the script, LoadQuiz
            // prints a Quiz line holding the situation and answer ids, and AnswerQuiz takes a JSON
            // map.
            var typed = new StringReader("join 1\nrole Warden\nrole Inmate\nname Ann Reed\nRequestFriendByEmail bad\nRequestFriendByEmail bo@bars.test\nLoadQuiz\n"
                + "AnswerQuiz {\"cell-search\":\"comply\",\"yard-debt\":\"stall\"}\nquit\n");
            Assert.Equal(0, await BarsProgram.Online(Array.Empty<string>(), typed, said, Directory.CreateTempSubdirectory("bars-online").FullName));
            // Carriage returns are trimmed so whole lines compare exactly whatever the line
            // ending.
            var lines = said.ToString().Split('\n').Select(line => line.TrimEnd('\r')).ToList();
            Assert.Contains("Choose Inmate or Officer.", lines);
            Assert.Contains("stage Playing; Your friend request to Bo Kent is waiting on them.", lines);
            var quiz = lines.Single(line => line.StartsWith("Quiz "));
            Assert.All(new[] { "cell-search", "comply", "yard-debt", "stall" }, id => Assert.Contains("\"" + id + "\"", quiz));
            Assert.Contains("stage Playing; Your personality is made from your answers.", lines);
        }
    }
}
