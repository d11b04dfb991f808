/*
 * Turns a hobby craft snapshot, plus the player's credits and stamina, into a page of text and
 * cards, and also gives the shorter tile text. Page derives three nested gates in order: visible
 * needs both an inmate and a visible snapshot, enrolled needs visible plus enrollment, and bench
 * needs enrolled plus a blank access block. Each page section is filled only when its gate holds
 * and otherwise gets an empty string or empty array, so every field can be rendered without
 * further checks. Cards carry actions whose action word and ids say what is to be performed, and
 * Hand builds the delivery action for commissions that already have a finished piece.
 */
namespace Bars.Online
{
    // The read side of hobby craft: the art room and the hobby shop.
    public static class BarsLiveHobbyCraftText
    {
        public const string Headline = "Art room and hobby shop";

        /// <summary>
        /// Shown only to a visible inmate who is not yet enrolled.
        /// </summary>
        public const string SignUpText =
            "Recreation runs hobby craft. You order material through the shop instead"
            + " of scrounging it, the tools are counted in and out, and what you make"
            + " can leave the institution legitimately instead of being traded on the"
            + " tier.";

        /// <summary>
        /// Fallback blocked text for a hidden page when the snapshot supplies no blocked reason of
        /// its own.
        /// </summary>
        const string Officer =
            "Hobby craft is an inmate program. You run the tool count, you do not sit at the bench.";

        /// <summary>
        /// Anyone who is not an inmate always gets the fixed text, even when the snapshot is
        /// visible. An inmate gets it only while the snapshot is hidden.
        /// </summary>
        public static string Tile(BarsLiveHobbyCraft x, bool inmate) =>
            inmate && x.visible ? x.summary : "Inmate program";

        /// <summary>
        /// Credits and stamina only feed the shopMeta line. No action here is withheld for lack of
        /// either, and the shop and mail actions are offered at any balance.
        /// </summary>
        public static BarsLiveHobbyCraftPage Page(
            BarsLiveHobbyCraft x, int credits, int stamina, bool inmate)
        {
            // The inmate flag is checked here as well, so staff never reach the enrolled sections
            // even if the snapshot says visible.
            var visible = x.visible && inmate;
            var enrolled = visible && x.enrolled;
            // A non-blank access block removes every work action, on commissions and on discipline
            // cards, while the cards themselves are still listed. Deliver, mail, show, sell and
            // buy actions are not affected.
            var bench = enrolled && string.IsNullOrWhiteSpace(x.accessBlock);

            // Example meta for a visible page: materialUnits 3, materialLimit 10, pieceCount 1,
            // pieceLimit 4 and creditsEarned 25 give "3 of 10 material • 1 of 4 finished • 25
            // earned". canSignUp needs a blank enrollment block, while signUpBlock passes that
            // block text through so the page can say why signing up is closed. lastNotice shows
            // whenever the page is visible, but the log only once enrolled.
            return new BarsLiveHobbyCraftPage
            {
                visible = visible,

                blocked = !visible
                    ? string.IsNullOrWhiteSpace(x.blocked) ? Officer : x.blocked
                    : "",

                kicker = "Hobby craft",
                title = visible ? x.summary : "",

                meta = !visible
                    ? ""
                    : x.materialUnits + " of " + x.materialLimit + " material • "
                      + x.pieceCount + " of " + x.pieceLimit + " finished • "
                      + x.creditsEarned + " earned",

                signUp = visible && !x.enrolled ? SignUpText : "",
                signUpBlock = visible && !x.enrolled ? x.enrollmentBlock : "",
                canSignUp = visible && !x.enrolled && string.IsNullOrWhiteSpace(x.enrollmentBlock),

                accessBlock = enrolled ? x.accessBlock : "",

                commissions = !enrolled
                    ? System.Array.Empty<BarsLiveCraftCard>()
                    : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                        x.commissions, c => new BarsLiveCraftCard
                        {
                            title = c.residentName,
                            meta = c.disciplineName + " • due day " + c.dueDay,
                            chip = c.agreedPrice + " cr",
                            body = "They asked for " + c.subject + ".",
                            note = "",
                            tone = c.late ? "DANGER" : "WARM",
                            // Something already made for them is simply handed over.
                            actions = !string.IsNullOrWhiteSpace(c.readyPieceId)
                                ? new[] { Hand(c) }
                                : bench
                                    ? new[]
                                    {
                                        new BarsLiveCraftAction
                                        {
                                            // A commission with a ready piece gets only the
                                            // hand-over action. Otherwise this work action appears
                                            // only when bench holds, and it carries the commission
                                            // id as well as the discipline id, unlike the bench
                                            // card's work action. A late commission is toned
                                            // DANGER and any other WARM.
                                            label = "Work on it at the bench",
                                            action = "work",
                                            primary = false,
                                            disciplineId = c.disciplineId,
                                            commissionId = c.id,
                                        },
                                    }
                                    : System.Array.Empty<BarsLiveCraftAction>(),
                        })),

                pieces = !enrolled
                    ? System.Array.Empty<BarsLiveCraftCard>()
                    : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                        x.pieces, p => new BarsLiveCraftCard
                        {
                            title = p.name,
                            meta = p.qualityWord + " • made day " + p.madeOnDay
                                   + " • worth about " + p.value,
                            chip = p.quality.ToString(
                                System.Globalization.CultureInfo.InvariantCulture),
                            body = "",
                            note = x.buyers.Length == 0
                                ? "Nobody is in here to buy it. Try a dayroom or the yard."
                                : "",
                            tone = "NEUTRAL",
                            actions = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(System.Linq.Enumerable.Concat(
                                new[]
                                {
                                    new BarsLiveCraftAction
                                    {
                                        // Every piece gets the mail action first, as the primary
                                        // one. The sale entry follows when the sale is open, then
                                        // sell actions for at most the first two buyers in array
                                        // order, each priced at the piece's own value. With no
                                        // buyers the card also carries a note pointing to other
                                        // rooms.
                                        label = "Mail it home (" + x.postage + " cr postage)",
                                        action = "mail",
                                        primary = true,
                                        pieceId = p.id,
                                    },
                                },
                                x.showOpen
                                    ? new[]
                                    {
                                        new BarsLiveCraftAction
                                        {
                                            // Offered for every piece while the sale is open. The
                                            // minimum quality is not checked here and only appears
                                            // in the saleOn text.
                                            label = "Enter it in the craft sale",
                                            action = "show",
                                            primary = false,
                                            pieceId = p.id,
                                        },
                                    }
                                    : System.Array.Empty<BarsLiveCraftAction>()),
                                System.Linq.Enumerable.Select(
                                    System.Linq.Enumerable.Take(x.buyers, 2), b =>
                                        new BarsLiveCraftAction
                                        {
                                            label = "Sell it to " + b.name + " for " + p.value,
                                            action = "sell",
                                            primary = false,
                                            pieceId = p.id,
                                            buyerId = b.id,
                                        })))
                        })),

                saleOn = enrolled && x.showOpen
                    ? "Staff and visitors are buying, and a placing goes in your file"
                      + " as a positive, which is rare enough in here to be worth"
                      + " planning around. It needs " + x.showMinimumQuality + " quality"
                      + " to make the table."
                    : "",

                benches = !enrolled
                    ? System.Array.Empty<BarsLiveCraftCard>()
                    : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                        x.disciplines, d => new BarsLiveCraftCard
                        {
                            title = d.name,
                            meta = d.sessions + " session" + (d.sessions == 1 ? "" : "s")
                                   + " • " + d.staminaCost + " stamina • skill " + d.skill,
                            chip = string.IsNullOrWhiteSpace(d.season)
                                ? ""
                                : "Season x" + d.season,
                            body = d.summary,
                            note = d.onTheBench
                                ? "On the bench: " + d.sessionsDone + " of " + d.sessions
                                  + " sessions done. The " + d.toolLabel + " is signed out"
                                  + " to you."
                                : "",
                            tone = d.onTheBench ? "WARM" : "NEUTRAL",
                            actions = bench
                                ? new[]
                                {
                                    new BarsLiveCraftAction
                                    {
                                        // The label switches to "Another session" once the
                                        // discipline is on the bench. In the meta, sessions 1
                                        // reads "1 session" and sessions 3 reads "3 sessions". The
                                        // season chip reads "Season x" followed by the season
                                        // text, or stays blank when there is none.
                                        label = d.onTheBench
                                            ? "Another session"
                                            : "Start a piece",
                                        action = "work",
                                        primary = true,
                                        disciplineId = d.id,
                                    },
                                }
                                : System.Array.Empty<BarsLiveCraftAction>(),
                            footer = "Material held: " + d.held + " " + d.materialName,
                        })),

                shopNote = enrolled
                    ? "Material is ordered through the shop and goes on your property"
                      + " card. You may hold " + x.materialLimit + " units at a time,"
                      + " which is enough to work with and not enough to run a business"
                      + " out of a locker."
                    : "",

                shopMeta = enrolled
                    ? credits + " credits on the books • " + stamina + " stamina"
                    : "",

                shop = !enrolled
                    ? System.Array.Empty<BarsLiveCraftCard>()
                    : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                        x.materials, m => new BarsLiveCraftCard
                        {
                            title = m.name,
                            meta = m.price + " credits each • you hold " + m.held,
                            chip = m.price + " cr",
                            body = "",
                            note = "",
                            tone = "NEUTRAL",
                            actions = new[]
                            {
                                new BarsLiveCraftAction
                                {
                                    // Each material always offers two orders, one unit and three
                                    // units. Neither is checked against credits, held units or the
                                    // material limit here.
                                    label = "Order one",
                                    action = "buy",
                                    primary = true,
                                    materialId = m.id,
                                    units = 1,
                                },
                                new BarsLiveCraftAction
                                {
                                    label = "Order three",
                                    action = "buy",
                                    primary = false,
                                    materialId = m.id,
                                    units = 3,
                                },
                            },
                        })),

                log = enrolled ? x.log : System.Array.Empty<string>(),
                lastNotice = visible ? x.lastNotice : "",
            };
        }

        /// <summary>
        /// The delivery action refers to the commission's ready piece id, not to the commission
        /// itself. It is the only action such a commission card gets, even when bench access is
        /// blocked.
        /// </summary>
        static BarsLiveCraftAction Hand(BarsLiveCraftCommission c) =>
            new BarsLiveCraftAction
            {
                label = "Hand it over",
                action = "deliver",
                primary = true,
                pieceId = c.readyPieceId,
            };
    }
}
