/*
 * Wraps an ApiClient in typed calls to the game server. Each method builds a route string and,
 * where needed, a request body, then hands back the ApiClient's Awaitable result unchanged. A few
 * calls also keep client-side state. LoadGameDataAsync caches the game data in Data. Character
 * load, creation and training calls store the returned character in Character. SelectPlayerAsync
 * writes a new access token onto the ApiClient and clears Character. Team routes use two prefix
 * fields fixed at construction, and ForNational uses them to build a second instance that shares
 * the same ApiClient and Data but points at the national-team routes.
 */
#nullable disable
using System;
using UnityEngine;
using Game.Contracts;

namespace EVTATRO.Client.Net
{
    /// <summary>
    /// Thin, strongly-typed game client over <see cref="ApiClient"/> — the server's
    /// view of the player. Keeps the loaded game data and the current character it
    /// created / fetched. Check <see cref="ApiResult{T}.Ok"/> on every result.
    /// </summary>
    public sealed class GameApi
    {
        /// <summary>
        /// The shared ApiClient. SelectPlayerAsync writes its AccessToken and AccessExpiresAt, and
        /// ForNational copies hold this same reference, so every instance built from it sends the
        /// newest token.
        /// </summary>
        private readonly ApiClient _api;
        /// <summary>
        /// The public constructor leaves the team prefixes at /team and /teams and leaves Data null
        /// until LoadGameDataAsync stores a usable payload.
        /// </summary>
        public GameApi(ApiClient api) { _api = api; }

        /// <summary>
        /// Prefix for the player's own team routes: state, activity, join, lineup, chat, fixtures
        /// and so on. It is readonly, so only the private constructor used by ForNational can set a
        /// different value.
        /// </summary>
        private readonly string _teamBase = "/team";
        /// <summary>
        /// Prefix for public team views; GetPublicTeamAsync is the only method here that reads it.
        /// </summary>
        private readonly string _teamsBase = "/teams";

        /// <summary>
        /// Used only by ForNational. The field initializers run first and then these arguments
        /// overwrite them. Character is not copied, so a national instance starts with Character
        /// null.
        /// </summary>
        private GameApi(ApiClient api, string teamBase, string teamsBase, GameDataDto data) { _api = api; _teamBase = teamBase; _teamsBase = teamsBase; Data = data; }

        /// <summary>Same signed-in client, but aimed at the NATIONAL side — the
        /// worldcup national teams. One sign-in covers both sides, so this is simply
        /// the signed-in GameApi with every team route switched across
        /// (/worldcup/team, /worldcup/teams). Shares this client's loaded game data.</summary>
        public GameApi ForNational() { return new GameApi(_api, "/worldcup/team", "/worldcup/teams", Data); }

        // ---- World Cup — the whole competition — /api/v1/worldcup/* ----
        public Awaitable<ApiResult<WcStateDto>> GetWcStateAsync() { return _api.GetAsync<WcStateDto>("/worldcup/state"); }
        /// <summary>
        /// A plain read with no parameters; the reply is a WcNationsDto.
        /// </summary>
        public Awaitable<ApiResult<WcNationsDto>> GetWcNationsAsync() { return _api.GetAsync<WcNationsDto>("/worldcup/nations"); }
        /// <summary>
        /// The nation goes into the query unescaped. With the default empty string the request ends
        /// in "nation=" with no value.
        /// </summary>
        public Awaitable<ApiResult<WcCaptainDto>> GetWcCaptainAsync(string nation = "") { return _api.GetAsync<WcCaptainDto>("/worldcup/captain?nation=" + nation); }
        /// <summary>
        /// Posts with a null body, so the route alone identifies the nomination.
        /// </summary>
        public Awaitable<ApiResult<SocialResultDto>> WcNominateAsync() { return _api.PostAsync<SocialResultDto>("/worldcup/nominate", null); }
        /// <summary>
        /// The vote target travels in a WcSquadRequest body, the same request shape the squad
        /// actions below use.
        /// </summary>
        public Awaitable<ApiResult<SocialResultDto>> WcVoteAsync(string accountId) { return _api.PostAsync<SocialResultDto>("/worldcup/vote", new WcSquadRequest { accountId = accountId }); }
        /// <summary>
        /// The search text is URL-escaped, and null is first turned into an empty string, so a null
        /// search sends "search=" with no value.
        /// </summary>
        public Awaitable<ApiResult<WcSquadDto>> GetWcSquadAsync(string search = "") { return _api.GetAsync<WcSquadDto>("/worldcup/squad?search=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(search ?? "")); }
        /// <summary>
        /// The action becomes the last path segment, so one method serves every squad action route;
        /// the account id goes in the body.
        /// </summary>
        public Awaitable<ApiResult<SocialResultDto>> WcSquadAsync(string action, string accountId) { return _api.PostAsync<SocialResultDto>("/worldcup/squad/" + action, new WcSquadRequest { accountId = accountId }); }
        /// <summary>
        /// A plain read of the group table; the reply is a WcGroupsDto.
        /// </summary>
        public Awaitable<ApiResult<WcGroupsDto>> GetWcGroupsAsync() { return _api.GetAsync<WcGroupsDto>("/worldcup/groups"); }
        /// <summary>
        /// The bool is written out as lowercase "true" or "false". Calling ToString on it would
        /// give "True" or "False" instead.
        /// </summary>
        public Awaitable<ApiResult<WcFixturesDto>> GetWcRoundsAsync(bool knockout) { return _api.GetAsync<WcFixturesDto>("/worldcup/rounds?knockout=" + (knockout ? "true" : "false")); }
        /// <summary>
        /// Both values are appended unescaped. An edition of 0, the default, is still sent, as
        /// "edition=0".
        /// </summary>
        public Awaitable<ApiResult<RankingsDto>> GetWcStatsAsync(string kind, int edition = 0) { return _api.GetAsync<RankingsDto>("/worldcup/stats?kind=" + kind + "&edition=" + edition); }
        /// <summary>
        /// A plain read; the reply is a WcHistoryDto.
        /// </summary>
        public Awaitable<ApiResult<WcHistoryDto>> GetWcHistoryAsync() { return _api.GetAsync<WcHistoryDto>("/worldcup/history"); }
        /// <summary>
        /// Reuses RankingsDto, the same reply type as GetWcStatsAsync and GetRankingsAsync.
        /// </summary>
        public Awaitable<ApiResult<RankingsDto>> GetWcHallAsync() { return _api.GetAsync<RankingsDto>("/worldcup/hall"); }
        /// <summary>
        /// A plain read with no parameters; the reply is a WcLockerDto.
        /// </summary>
        public Awaitable<ApiResult<WcLockerDto>> GetWcLockerAsync() { return _api.GetAsync<WcLockerDto>("/worldcup/locker"); }
        /// <summary>
        /// The nation code becomes a path segment, unescaped.
        /// </summary>
        public Awaitable<ApiResult<WcNationLockerDto>> GetWcNationLockerAsync(string nation) { return _api.GetAsync<WcNationLockerDto>("/worldcup/nation/" + nation); }

        /// <summary>
        /// Cached game data. LoadGameDataAsync replaces it only with a reply whose positions array
        /// is non-empty. ForNational passes this same reference on to its copy.
        /// </summary>
        public GameDataDto Data { get; private set; }
        /// <summary>
        /// Set from character load, creation and training replies. Clear resets it, and so does a
        /// successful player switch.
        /// </summary>
        public CharacterDto Character { get; private set; }   // the character this client created / loaded

        /// <summary>
        /// Unless force is true, a loaded cache is returned without any request. Repeated calls
        /// therefore cost nothing once Data is set.
        /// </summary>
        public async Awaitable<ApiResult<GameDataDto>> LoadGameDataAsync(bool force = false)
        {
            // The made-up result fills in only Ok, StatusCode and Data. Any other ApiResult
            // members keep their default values.
            if (Data != null && !force) return new ApiResult<GameDataDto> { Ok = true, StatusCode = 200, Data = Data };
            // Requested with the auth flag set to false. This is the only call here that passes it
            // by name.
            var r = await _api.GetAsync<GameDataDto>("/game-data", auth: false);
            // The cache is replaced only by a usable payload. A failed call, a null body, or a
            // body whose positions is null or empty leaves the old Data in place. The raw result
            // is still returned, so a forced reload that comes back with an empty positions array
            // reports Ok while Data keeps the earlier copy.
            if (r.Ok && r.Data != null && r.Data.positions != null && r.Data.positions.Length > 0) Data = r.Data;
            return r;
        }

        /// <summary>The player's character. Null if they have not created one
        /// (the UI should route to character creation).</summary>
        public async Awaitable<ApiResult<CharacterDto>> LoadMyCharacterAsync()
        {
            // On success Character takes r.Data even when that is null. A player with no character
            // therefore also clears any character that was held before.
            var r = await _api.GetAsync<CharacterDto>("/character/me");
            // A failed request leaves Character exactly as it was.
            if (r.Ok) Character = r.Data;
            return r;
        }

        /// <summary>Creates the character (once). Then use LoadMyCharacterAsync.</summary>
        public async Awaitable<ApiResult<CharacterDto>> CreateCharacterAsync(CreateCharacterRequest request)
        {
            // The request is posted as the caller built it; nothing here checks or fills it in.
            var r = await _api.PostAsync<CharacterDto>("/character", request);
            // On success the returned character is stored at once. A failed create leaves
            // Character as it was.
            if (r.Ok) { Character = r.Data; }
            return r;
        }

        /// <summary>The player's selectable players (server order).</summary>
        public Awaitable<ApiResult<PlayersDto>> LoadPlayersAsync() { return _api.GetAsync<PlayersDto>("/players"); }
        /// <summary>Picking a player swaps in a new access token
        /// from the server. Only on success: a rejected pick changes nothing and keeps
        /// the current token and character.</summary>
        public async Awaitable<ApiResult<SelectPlayerResponse>> SelectPlayerAsync(int slot)
        {
            // The slot number is sent in the body as given.
            var r = await _api.PostAsync<SelectPlayerResponse>("/players/select", new SelectPlayerRequest { slot = slot });
            // Both checks guard the swap. An Ok reply with no body would leave no token to read,
            // so it is treated like a rejection.
            if (r.Ok && r.Data != null)
            {
                // The token is written onto the shared ApiClient. Every later call through it,
                // from this instance or any ForNational copy, uses the new player's token.
                _api.AccessToken = r.Data.accessToken;
                // Expiry is worked out locally from the reply with a floor of 30 seconds. A reply
                // of 0 or a negative number gives now plus 30 seconds, while 3600 gives now plus
                // one hour.
                _api.AccessExpiresAt = DateTime.UtcNow.AddSeconds(Math.Max(30, r.Data.expiresInSeconds));
                // Only Character is reset; Data holds game-wide data and stays cached.
                Clear();   // the next character load is for the new player
            }
            // The reply is returned whether or not the swap happened, so the caller still checks
            // Ok.
            return r;
        }

        /// <summary>
        /// Drops only the cached character. The access token and Data stay as they are.
        /// </summary>
        public void Clear() { Character = null; }

        // ---- Creation draft (2026-07-21) ------------------------------------
        // The whole draft server-side as one JSON document, with the step it was saved at.

        public Awaitable<ApiResult<DraftDto>> LoadDraftAsync() { return _api.GetAsync<DraftDto>("/character/draft"); }
        /// <summary>
        /// The caller's step and the whole CreateCharacterRequest are sent together in one PUT.
        /// exists is always set to true on the way out.
        /// </summary>
        public Awaitable<ApiResult<NoContent>> SaveDraftAsync(int step, CreateCharacterRequest data)
        {
            // The reply type is NoContent, so no body is expected back.
            return _api.PutAsync<NoContent>("/character/draft", new DraftDto { exists = true, step = step, data = data });
        }

        // ---- Settings (server-stored preferences) --

        public Awaitable<ApiResult<SettingsDto>> GetSettingsAsync() { return _api.GetAsync<SettingsDto>("/settings"); }
        /// <summary>
        /// Sends the whole SettingsDto with PUT; no reply body is expected.
        /// </summary>
        public Awaitable<ApiResult<NoContent>> SaveSettingsAsync(SettingsDto s) { return _api.PutAsync<NoContent>("/settings", s); }

        // ---- News (2026-07-21) -----------------------------------------------
        public Awaitable<ApiResult<NewsListDto>> GetNewsAsync() { return _api.GetAsync<NewsListDto>("/news"); }

        // ---- Training (2026-07-27) -------------------------------------------
        public async Awaitable<ApiResult<TrainingStateDto>> GetTrainingStateAsync()
        {
            // Besides the training state, the reply may carry the current character.
            var r = await _api.GetAsync<TrainingStateDto>("/training/state");
            // A reply without a character keeps the previous Character rather than clearing it.
            // LoadMyCharacterAsync, by contrast, stores null.
            if (r.Ok && r.Data?.character != null) Character = r.Data.character; // server-authoritative swap
            return r;
        }
        /// <summary>
        /// Sends the same TrainingRequest as StartTrainingAsync but never touches Character.
        /// </summary>
        public Awaitable<ApiResult<TrainingReportDto>> PreviewTrainingAsync(string[] modules)
            => _api.PostAsync<TrainingReportDto>("/training/preview", new TrainingRequest { modules = modules });
        /// <summary>
        /// The module array is passed through unchanged. Character is replaced only when a
        /// successful reply includes one.
        /// </summary>
        public async Awaitable<ApiResult<TrainingStateDto>> StartTrainingAsync(string[] modules)
        {
            var r = await _api.PostAsync<TrainingStateDto>("/training/start", new TrainingRequest { modules = modules });
            if (r.Ok && r.Data?.character != null) Character = r.Data.character; // adopt the trained character
            return r;
        }

        // ---- Mailbox ---------------------------

        public Awaitable<ApiResult<InboxListDto>> GetInboxAsync(string search = "", string kind = "all")
            => _api.GetAsync<InboxListDto>("/inbox/?search=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(search ?? "") + "&kind=" + kind);

        // ---- Live season board -----------------
        static string Esc(string s) { return UnityEngine.Networking.UnityWebRequest.EscapeURL(s ?? ""); }
        /// <summary>A team's whole season fixture list (GET /season/team/{teamId}/fixtures).</summary>
        public Awaitable<ApiResult<LiveListDto>> GetTeamSeasonFixturesAsync(string teamId) { return _api.GetAsync<LiveListDto>("/season/team/" + teamId + "/fixtures"); }

        // ---- Nationality selection -------------
        public Awaitable<ApiResult<NationCountsDto>> GetNationCountsAsync() { return _api.GetAsync<NationCountsDto>("/character/nations"); }
        /// <summary>
        /// The nationality code travels in LockerActionRequest.id, the same body shape the
        /// playstyle and position locker actions use. The reply is a ProgressionStateDto rather
        /// than a character.
        /// </summary>
        public Awaitable<ApiResult<ProgressionStateDto>> ChangeNationalityAsync(string code)
            => _api.PostAsync<ProgressionStateDto>("/locker/nationality", new LockerActionRequest { id = code });

        // ---- Support — FAQ/KnowledgeBase + customer service + 1:1 -----------
        // Open UX: the FAQ LOAD works WITHOUT sign-in (it
        // needs none); on failure the caller offers the log-in proposal.
        public Awaitable<ApiResult<SupportInfoDto>> GetSupportInfoAsync() { return _api.GetAsync<SupportInfoDto>("/support/info", false); }
        // The ticket routes are SIGNED-IN-ONLY, so every use site offers the log-in
        // proposal on failure instead of assuming the player is there.
        public Awaitable<ApiResult<TicketListDto>> GetTicketsAsync() { return _api.GetAsync<TicketListDto>("/support/tickets"); }
        /// <summary>
        /// The numeric ticket id is joined into the path with string concatenation.
        /// </summary>
        public Awaitable<ApiResult<TicketDto>> GetTicketAsync(long id) { return _api.GetAsync<TicketDto>("/support/tickets/" + id); }
        /// <summary>
        /// Category, subject and body are sent as given in one NewTicketRequest.
        /// </summary>
        public Awaitable<ApiResult<SocialResultDto>> CreateTicketAsync(string category, string subject, string body)
            => _api.PostAsync<SocialResultDto>("/support/tickets", new NewTicketRequest { category = category, subject = subject, body = body });
        /// <summary>
        /// The ticket id goes in the path and the reply text in the body.
        /// </summary>
        public Awaitable<ApiResult<SocialResultDto>> ReplyTicketAsync(long id, string body)
            => _api.PostAsync<SocialResultDto>("/support/tickets/" + id + "/reply", new TicketReplyRequest { body = body });
        /// <summary>
        /// The action becomes the final path segment and no body is passed, so the route itself
        /// chooses the state change.
        /// </summary>
        public Awaitable<ApiResult<SocialResultDto>> TicketStateAsync(long id, string action)
            => _api.PostAsync<SocialResultDto>("/support/tickets/" + id + "/" + action);

        // ---- Community and record actions ---
        public Awaitable<ApiResult<SocialSummaryDto>> GetSocialSummaryAsync() { return _api.GetAsync<SocialSummaryDto>("/social/summary"); }
        /// <summary>
        /// The caller builds the whole SendMailRequest; it is posted unchanged.
        /// </summary>
        public Awaitable<ApiResult<SocialResultDto>> SendMailAsync(SendMailRequest req) { return _api.PostAsync<SocialResultDto>("/social/mail", req); }
        /// <summary>
        /// The world chat reply type is reused by GetFriendChatAsync.
        /// </summary>
        public Awaitable<ApiResult<WorldChatDto>> GetWorldChatAsync() { return _api.GetAsync<WorldChatDto>("/social/chat"); }
        /// <summary>
        /// replyTo carries a message id. SendFriendChatAsync builds the same request with it fixed
        /// at 0.
        /// </summary>
        public Awaitable<ApiResult<SocialResultDto>> SendWorldChatAsync(string text, long replyTo)
            => _api.PostAsync<SocialResultDto>("/social/chat", new WorldSendRequest { text = text, replyTo = replyTo });
        /// <summary>
        /// The message id goes in the path and the reaction code in the body.
        /// </summary>
        public Awaitable<ApiResult<SocialResultDto>> ReactWorldChatAsync(long id, string code)
            => _api.PostAsync<SocialResultDto>("/social/chat/" + id + "/react", new WorldReactRequest { code = code });
        /// <summary>
        /// The profile id is appended unescaped.
        /// </summary>
        public Awaitable<ApiResult<ProfileSocialDto>> GetProfileSocialAsync(string id) { return _api.GetAsync<ProfileSocialDto>("/social/profile/" + id); }
        /// <summary>
        /// Both action and id become path segments, in that order: action first, then id.
        /// FriendActionAsync uses the reverse order.
        /// </summary>
        public Awaitable<ApiResult<SocialResultDto>> SocialActionAsync(string action, string id) { return _api.PostAsync<SocialResultDto>("/social/" + action + "/" + id); }
        /// <summary>
        /// A plain read; the reply is a FriendsDto.
        /// </summary>
        public Awaitable<ApiResult<FriendsDto>> GetFriendsAsync() { return _api.GetAsync<FriendsDto>("/social/friends"); }
        /// <summary>
        /// The path order here is id, then action.
        /// </summary>
        public Awaitable<ApiResult<SocialResultDto>> FriendActionAsync(string id, string action) { return _api.PostAsync<SocialResultDto>("/social/friends/" + id + "/" + action); }
        /// <summary>
        /// Friend chat reads come back as a WorldChatDto, the same type the world chat uses.
        /// </summary>
        public Awaitable<ApiResult<WorldChatDto>> GetFriendChatAsync(string id) { return _api.GetAsync<WorldChatDto>("/social/friends/" + id + "/chat"); }
        /// <summary>
        /// Friend messages are sent with replyTo fixed at 0 and reuse the world chat request type.
        /// </summary>
        public Awaitable<ApiResult<SocialResultDto>> SendFriendChatAsync(string id, string text)
            => _api.PostAsync<SocialResultDto>("/social/friends/" + id + "/chat", new WorldSendRequest { text = text, replyTo = 0 });
        /// <summary>
        /// The trailing slash is part of the route as sent.
        /// </summary>
        public Awaitable<ApiResult<ForumHomeDto>> GetForumHomeAsync() { return _api.GetAsync<ForumHomeDto>("/social/forum/"); }
        /// <summary>
        /// Only search is escaped, through Esc, which also turns null into an empty string.
        /// Category and page are appended as given.
        /// </summary>
        public Awaitable<ApiResult<ForumThreadsDto>> GetForumThreadsAsync(string category, int page, string search)
            => _api.GetAsync<ForumThreadsDto>("/social/forum/category/" + category + "?page=" + page + "&search=" + Esc(search));
        /// <summary>
        /// The thread id and page are both sent unescaped.
        /// </summary>
        public Awaitable<ApiResult<ForumThreadViewDto>> GetForumThreadAsync(long id, int page)
            => _api.GetAsync<ForumThreadViewDto>("/social/forum/thread/" + id + "?page=" + page);
        /// <summary>
        /// The category key is sent in the body as categoryId.
        /// </summary>
        public Awaitable<ApiResult<SocialResultDto>> CreateThreadAsync(string category, string title, string body)
            => _api.PostAsync<SocialResultDto>("/social/forum/thread", new NewThreadRequest { categoryId = category, title = title, body = body });
        /// <summary>
        /// The thread id goes in the path and the parent post id in replyTo.
        /// </summary>
        public Awaitable<ApiResult<SocialResultDto>> ReplyThreadAsync(long id, long replyTo, string body)
            => _api.PostAsync<SocialResultDto>("/social/forum/thread/" + id + "/reply", new NewPostRequest { replyTo = replyTo, body = body });
        /// <summary>
        /// Posts with no body; the post id in the path is all the request carries.
        /// </summary>
        public Awaitable<ApiResult<SocialResultDto>> LikePostAsync(long id) { return _api.PostAsync<SocialResultDto>("/social/forum/post/" + id + "/like"); }
        /// <summary>
        /// All three filters are appended unescaped and in this fixed order.
        /// </summary>
        public Awaitable<ApiResult<RankingsDto>> GetRankingsAsync(string kind, string scope, string comp)
            => _api.GetAsync<RankingsDto>("/social/rankings?kind=" + kind + "&scope=" + scope + "&comp=" + comp);

        /// <summary>
        /// The message id becomes the last path segment.
        /// </summary>
        public Awaitable<ApiResult<InboxMessageDto>> GetMessageAsync(string id) { return _api.GetAsync<InboxMessageDto>("/inbox/" + id); }
        /// <summary>
        /// Posts with no body, and NoContent means no reply body is expected.
        /// </summary>
        public Awaitable<ApiResult<NoContent>> MarkReadAsync(string id) { return _api.PostAsync<NoContent>("/inbox/" + id + "/read"); }

        /// <summary>Dev verification only: advances the game one day.</summary>
        public Awaitable<ApiResult<NoContent>> DevAdvanceDayAsync() { return _api.PostAsync<NoContent>("/dev/advance-day"); }

        /// <summary>
        /// A plain read with the default auth setting; the reply is an InfoDto.
        /// </summary>
        public Awaitable<ApiResult<InfoDto>> GetInfoAsync() { return _api.GetAsync<InfoDto>("/info"); }

        // ---- Simulation (dev lab; server-side only) --------------------------

        public Awaitable<ApiResult<SimTeamListDto>> GetSimTeamsAsync()
        {
            // Lists the teams for simulated matches from the match routes, not from the team
            // prefixes.
            return _api.GetAsync<SimTeamListDto>("/match/teams");
        }

        /// <summary>Seeds the simulation's example teams for the match-day lab (dev only).</summary>
        public Awaitable<ApiResult<NoContent>> SeedSimulationAsync()
        {
            // Posts with no body; the route alone triggers seeding.
            return _api.PostAsync<NoContent>("/dev/sim/seed");
        }

        /// <summary>
        /// Both team ids are always strings in the request.
        /// </summary>
        public Awaitable<ApiResult<MatchInfoDto>> CreateMatchAsync(string teamA, string teamB, float speed)
        {
            // A null team id is sent as an empty string. The speed value is passed through
            // unchanged.
            return _api.PostAsync<MatchInfoDto>("/match/",
                new CreateMatchRequest { teamA = teamA ?? "", teamB = teamB ?? "", speed = speed });
        }

        public Awaitable<ApiResult<MatchStateDto>> GetMatchStateAsync(string id, int events, int comments)
        {
            // The events and comments values go into the query unchanged.
            return _api.GetAsync<MatchStateDto>("/match/" + id + "/state?events=" + events + "&comments=" + comments);
        }

        public Awaitable<ApiResult<MatchCommandsDto>> GetMatchCommandsAsync()
        {
            // A plain read with no parameters; the reply is a MatchCommandsDto.
            return _api.GetAsync<MatchCommandsDto>("/match/commands");
        }

        /// <summary>
        /// The command text is placed in MatchCommandRequest.id, not in a field named command.
        /// </summary>
        public Awaitable<ApiResult<MatchCommandResultDto>> MatchCommandAsync(string id, string command)
        {
            // The match id goes in the path and the command in the body.
            return _api.PostAsync<MatchCommandResultDto>("/match/" + id + "/command",
                new MatchCommandRequest { id = command });
        }

        public Awaitable<ApiResult<MatchFeedDto>> GetMatchFeedAsync(string id, int fromTick, int events, int comments)
        {
            // fromTick is sent as the "from" query value, followed by events and comments.
            return _api.GetAsync<MatchFeedDto>("/match/" + id + "/feed?from=" + fromTick +
                                               "&events=" + events + "&comments=" + comments);
        }

        public Awaitable<ApiResult<MatchInfoDto>> GetMatchInfoAsync(string id)
        {
            // The match id becomes a path segment, unescaped.
            return _api.GetAsync<MatchInfoDto>("/match/" + id + "/info");
        }

        // ---- Season matrix (server-side only) --------------------------------

        public Awaitable<ApiResult<SeasonStateDto>> GetSeasonStateAsync()
        {
            // A plain read; the reply is a SeasonStateDto.
            return _api.GetAsync<SeasonStateDto>("/season/state");
        }

        public Awaitable<ApiResult<LeagueListDto>> GetSeasonLeaguesAsync()
        {
            // A plain read; the reply is a LeagueListDto.
            return _api.GetAsync<LeagueListDto>("/season/leagues");
        }

        /// <summary>
        /// With the defaults, a call with "X", 1 and 2 becomes
        /// /season/division?league=X&amp;tier=1&amp;div=2&amp;view=all&amp;round=0.
        /// </summary>
        public Awaitable<ApiResult<DivisionDto>> GetDivisionAsync(string league, int tier, int div, string view = "all", int round = 0)
        {
            // All five values are concatenated unescaped.
            return _api.GetAsync<DivisionDto>("/season/division?league=" + league + "&tier=" + tier +
                                              "&div=" + div + "&view=" + view + "&round=" + round);
        }

        public Awaitable<ApiResult<CompetitionDto>> GetCompetitionAsync(string key)
        {
            // The competition key becomes a path segment, unescaped.
            return _api.GetAsync<CompetitionDto>("/season/competition/" + key);
        }

        /// <summary>
        /// day has no default. league is sent as "ALL" and limit as 150 unless the caller overrides
        /// them.
        /// </summary>
        public Awaitable<ApiResult<LiveListDto>> GetLiveMatchesAsync(int day, string league = "ALL", int limit = 150)
        {
            return _api.GetAsync<LiveListDto>("/season/live?day=" + day + "&league=" + league + "&limit=" + limit);
        }

        public Awaitable<ApiResult<FixtureDetailDto>> GetSeasonFixtureAsync(long id)
        {
            // Season fixtures and arena matches both come back as FixtureDetailDto.
            return _api.GetAsync<FixtureDetailDto>("/season/fixture/" + id);
        }

        public Awaitable<ApiResult<SeasonJoinResult>> JoinSeasonLeagueAsync(string league)
        {
            // The league goes in the body, not the query.
            return _api.PostAsync<SeasonJoinResult>("/season/join", new SeasonJoinRequest { league = league });
        }

        // ---- Career / season finale / team locker (2026-07-29) --------------
        // Finished-game reads: the career locker, season awards for a player
        // account, and a team's locker.

        public Awaitable<ApiResult<CareerDto>> GetCareerAsync(string accountId, int season, string type)
        {
            // The account id is a path segment; season and type follow as query values.
            return _api.GetAsync<CareerDto>("/season/career/" + accountId + "?season=" + season + "&type=" + type);
        }

        public Awaitable<ApiResult<AwardListDto>> GetAwardsAsync(string accountId)
        {
            // The account id becomes a path segment, unescaped.
            return _api.GetAsync<AwardListDto>("/season/awards/" + accountId);
        }

        /// <summary>A team's locker, scoped to a season and game type.</summary>
        public Awaitable<ApiResult<TeamLockerDto>> GetTeamLockerAsync(string teamId, int season, string type)
        {
            // Uses the same season and type query as GetCareerAsync but is keyed by team id. It
            // uses the literal /season/team path, not _teamBase.
            return _api.GetAsync<TeamLockerDto>("/season/team/" + teamId + "/locker?season=" + season + "&type=" + type);
        }

        /// <summary>Match stats and control, playstyles and chemistry (server-side only).</summary>
        public Awaitable<ApiResult<MatchStatsDto>> GetMatchStatsAsync(string id)
        {
            // The match id becomes a path segment, unescaped.
            return _api.GetAsync<MatchStatsDto>("/match/" + id + "/stats");
        }

        public Awaitable<ApiResult<MatchStateDto>> MatchControlAsync(string id, string action, float speed = 0f)
        {
            // speed defaults to 0 and is always included in the body alongside the action.
            return _api.PostAsync<MatchStateDto>("/match/" + id + "/control",
                new MatchControlRequest { action = action, speed = speed });
        }

        public Awaitable<ApiResult<PlaystyleHubDto>> GetPlaystylesAsync()
        {
            // A plain read; the reply is a PlaystyleHubDto.
            return _api.GetAsync<PlaystyleHubDto>("/playstyles");
        }

        public Awaitable<ApiResult<ChemistryDto>> GetChemistryAsync()
        {
            // Uses the literal /team route, not _teamBase, so a ForNational copy still calls
            // /team/chemistry.
            return _api.GetAsync<ChemistryDto>("/team/chemistry");
        }

        // ---- The player's career Arena + Team Arena (2026-07-23) --------------

        public Awaitable<ApiResult<ArenaStateDto>> GetArenaStateAsync()
            => _api.GetAsync<ArenaStateDto>("/arena/state");

        /// <summary>
        /// scheduledAt is a string passed through as given; no date parsing happens here.
        /// </summary>
        public Awaitable<ApiResult<ArenaResultDto>> IssueChallengeAsync(string scheduledAt, string message)
            => _api.PostAsync<ArenaResultDto>("/arena/challenge",
                new ArenaIssueRequest { scheduledAt = scheduledAt, message = message });

        /// <summary>
        /// Accept and cancel differ only in the last path segment, and neither sends a body.
        /// </summary>
        public Awaitable<ApiResult<ArenaResultDto>> AcceptChallengeAsync(long id)
            => _api.PostAsync<ArenaResultDto>("/arena/challenge/" + id + "/accept");

        /// <summary>
        /// The challenge id goes in the path; the reply is an ArenaResultDto.
        /// </summary>
        public Awaitable<ApiResult<ArenaResultDto>> CancelChallengeAsync(long id)
            => _api.PostAsync<ArenaResultDto>("/arena/challenge/" + id + "/cancel");

        /// <summary>
        /// A plain read; the reply is an ArenaFixturesDto.
        /// </summary>
        public Awaitable<ApiResult<ArenaFixturesDto>> GetArenaFixturesAsync()
            => _api.GetAsync<ArenaFixturesDto>("/arena/fixtures");

        /// <summary>
        /// Returns the same FixtureDetailDto type as GetSeasonFixtureAsync.
        /// </summary>
        public Awaitable<ApiResult<FixtureDetailDto>> GetArenaMatchAsync(long id)
            => _api.GetAsync<FixtureDetailDto>("/arena/match/" + id);

        /// <summary>
        /// All three filters are appended unescaped.
        /// </summary>
        public Awaitable<ApiResult<ArenaRankingDto>> GetArenaRankingsAsync(string kind, string stat, string scope)
            => _api.GetAsync<ArenaRankingDto>("/arena/rankings?kind=" + kind + "&stat=" + stat + "&scope=" + scope);

        /// <summary>
        /// A plain read; the reply is an ArenaMilestonesDto.
        /// </summary>
        public Awaitable<ApiResult<ArenaMilestonesDto>> GetArenaMilestonesAsync()
            => _api.GetAsync<ArenaMilestonesDto>("/arena/milestones");

        /// <summary>
        /// A plain read; the reply is an ArenaHallDto.
        /// </summary>
        public Awaitable<ApiResult<ArenaHallDto>> GetArenaHallAsync()
            => _api.GetAsync<ArenaHallDto>("/arena/hall");

        /// <summary>
        /// The after value goes into the query unchanged.
        /// </summary>
        public Awaitable<ApiResult<ArenaChatDto>> GetArenaChatAsync(long after)
            => _api.GetAsync<ArenaChatDto>("/arena/chat?after=" + after);

        /// <summary>
        /// The text is sent in an ArenaChatPostRequest body.
        /// </summary>
        public Awaitable<ApiResult<ArenaResultDto>> PostArenaChatAsync(string text)
            => _api.PostAsync<ArenaResultDto>("/arena/chat", new ArenaChatPostRequest { text = text });

        // ---- Restroom store + equipment + make-up (2026-07-26) -----------------

        public Awaitable<ApiResult<StoreStateDto>> GetStoreAsync()
            => _api.GetAsync<StoreStateDto>("/store");

        /// <summary>
        /// A purchase returns the refreshed store state, so the caller can redraw from the reply.
        /// </summary>
        public Awaitable<ApiResult<StoreStateDto>> StoreBuyAsync(string id)
            => _api.PostAsync<StoreStateDto>("/store/buy", new StoreActionRequest { id = id });

        /// <summary>
        /// A null id is sent as an empty string; slot is sent as given.
        /// </summary>
        public Awaitable<ApiResult<StoreStateDto>> EquipAsync(string slot, string id)
            => _api.PostAsync<StoreStateDto>("/restroom/equip",
                new StoreActionRequest { slot = slot, id = id ?? "" });

        /// <summary>
        /// The three ints map in order to skinTone, eyeColor and hairColor.
        /// </summary>
        public Awaitable<ApiResult<StoreStateDto>> MakeupAsync(int skin, int eyes, int hair)
            => _api.PostAsync<StoreStateDto>("/restroom/makeup",
                new MakeupRequest { skinTone = skin, eyeColor = eyes, hairColor = hair });

        // Playing Style Locker.
        public Awaitable<ApiResult<PersonalityStateDto>> GetPersonalityAsync()
            => _api.GetAsync<PersonalityStateDto>("/personality");

        /// <summary>
        /// Returns the same ProgressionStateDto as the locker actions below.
        /// </summary>
        public Awaitable<ApiResult<ProgressionStateDto>> GetProgressionAsync()
            => _api.GetAsync<ProgressionStateDto>("/progression");

        /// <summary>
        /// The playstyle id travels in LockerActionRequest.id.
        /// </summary>
        public Awaitable<ApiResult<ProgressionStateDto>> SetPlaystyleAsync(string id)
            => _api.PostAsync<ProgressionStateDto>("/locker/playstyle", new LockerActionRequest { id = id });

        /// <summary>
        /// Unlike StoreBuyAsync, this posts to /locker/buy and returns progression state, not store
        /// state.
        /// </summary>
        public Awaitable<ApiResult<ProgressionStateDto>> BuyStoreItemAsync(string id)
            => _api.PostAsync<ProgressionStateDto>("/locker/buy", new LockerActionRequest { id = id });

        /// <summary>
        /// The position code also travels in LockerActionRequest.id.
        /// </summary>
        public Awaitable<ApiResult<ProgressionStateDto>> ChangePositionAsync(string code)
            => _api.PostAsync<ProgressionStateDto>("/locker/position", new LockerActionRequest { id = code });

        /// <summary>The player's team state; no team until they create/join one.</summary>
        public Awaitable<ApiResult<TeamStateDto>> GetTeamStateAsync() { return _api.GetAsync<TeamStateDto>(_teamBase + "/me"); }

        /// <summary>Team listing — a paginated search, not the
        /// whole table.</summary>
        public Awaitable<ApiResult<TeamListDto>> GetTeamsAsync(string search = "", string league = "ALL",
            string sort = "players", int limit = 60)
            => _api.GetAsync<TeamListDto>("/teams?search=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(search ?? "")
                + "&league=" + league + "&sort=" + sort + "&limit=" + limit);

        /// <summary>Profile-grade view of any team.
        /// ForNational() points this at /worldcup/teams/{code}.</summary>
        public Awaitable<ApiResult<TeamDto>> GetPublicTeamAsync(string teamId)
            => _api.GetAsync<TeamDto>(_teamsBase + "/" + teamId);

        /// <summary>The squad's own activity diary.</summary>
        public Awaitable<ApiResult<TeamActivityListDto>> GetTeamActivityAsync()
        { return _api.GetAsync<TeamActivityListDto>(_teamBase + "/activity"); }

        /// <summary>
        /// Posts straight to the team prefix, so a ForNational copy creates the team under
        /// /worldcup/team.
        /// </summary>
        public Awaitable<ApiResult<TeamStateDto>> CreateTeamAsync(CreateTeamRequest r) { return _api.PostAsync<TeamStateDto>(_teamBase, r); }

        /// <summary>Asks to join a team (2026-07-28).</summary>
        public Awaitable<ApiResult<TeamStateDto>> JoinTeamAsync(string teamId, string message)
            => _api.PostAsync<TeamStateDto>(_teamBase + "/join", new JoinTeamRequest { teamId = teamId, message = message });

        /// <summary>Cancels the logged-in user's pending join request to that
        /// team.</summary>
        public Awaitable<ApiResult<TeamStateDto>> CancelJoinAsync(string teamId)
            => _api.PostAsync<TeamStateDto>(_teamBase + "/join/cancel", new JoinTeamRequest { teamId = teamId, message = "" });

        /// <summary>Leaves the current team.</summary>
        public Awaitable<ApiResult<TeamStateDto>> LeaveTeamAsync() { return _api.PostAsync<TeamStateDto>(_teamBase + "/leave"); }

        /// <summary>Pending join requests for the player's team.</summary>
        public Awaitable<ApiResult<JoinRequestListDto>> GetTeamRequestsAsync() { return _api.GetAsync<JoinRequestListDto>(_teamBase + "/requests"); }
        /// <summary>Accepts or declines a join request.</summary>
        public Awaitable<ApiResult<JoinRequestListDto>> DecideRequestAsync(string requestId, bool accept)
            => _api.PostAsync<JoinRequestListDto>(_teamBase + "/requests/decide", new DecideRequestBody { requestId = requestId, accept = accept });

        /// <summary>Saves the formation's starters + bench.</summary>
        public Awaitable<ApiResult<TeamStateDto>> SaveLineupAsync(LineupSlotDto[] starters, string[] subs)
            => _api.PutAsync<TeamStateDto>(_teamBase + "/lineup", new SaveLineupRequest { starters = starters, subs = subs });

        /// <summary>Sets a member's uniform number.</summary>
        public Awaitable<ApiResult<TeamStateDto>> SetJerseyAsync(string accountId, int number)
            => _api.PutAsync<TeamStateDto>(_teamBase + "/jersey", new JerseyRequest { accountId = accountId, number = number });

        /// <summary>Sets (or clears, with "") the team's vice captain.</summary>
        public Awaitable<ApiResult<TeamStateDto>> SetViceCaptainAsync(string accountId)
            => _api.PutAsync<TeamStateDto>(_teamBase + "/vice", new RoleRequest { accountId = accountId ?? "" });

        /// <summary>Selects the team's tactic by key (2026-07-27).</summary>
        public Awaitable<ApiResult<TeamStateDto>> SetTacticAsync(string key)
            => _api.PutAsync<TeamStateDto>(_teamBase + "/tactic", new TacticRequest { key = key });

        /// <summary>The team's chat.</summary>
        public Awaitable<ApiResult<ChatStateDto>> GetChatAsync() { return _api.GetAsync<ChatStateDto>(_teamBase + "/chat"); }
        /// <summary>Sends a message to the team chat.</summary>
        public Awaitable<ApiResult<ChatStateDto>> SendChatAsync(string text, string emote, string replyTo)
            => _api.PostAsync<ChatStateDto>(_teamBase + "/chat", new SendChatRequest { text = text ?? "", emote = emote ?? "", replyTo = replyTo ?? "" });
        /// <summary>Reacts to one message.</summary>
        public Awaitable<ApiResult<ChatStateDto>> ReactAsync(string messageId, string emote)
            => _api.PostAsync<ChatStateDto>(_teamBase + "/chat/react", new ReactRequest { messageId = messageId, emote = emote });
        /// <summary>
        /// Posts a subject and a body to the prefix's broadcast route and returns the refreshed
        /// team chat state.
        /// </summary>
        public Awaitable<ApiResult<ChatStateDto>> BroadcastAsync(string subject, string body)
            => _api.PostAsync<ChatStateDto>(_teamBase + "/broadcast", new BroadcastRequest { subject = subject, body = body });

        /// <summary>The player's own season board.</summary>
        public Awaitable<ApiResult<FixtureListDto>> GetFixturesAsync() { return _api.GetAsync<FixtureListDto>(_teamBase + "/fixtures"); }

        /// <summary>Profile-grade view of another account.</summary>
        public Awaitable<ApiResult<PublicProfileDto>> GetPlayerProfileAsync(string accountId) { return _api.GetAsync<PublicProfileDto>("/players/" + accountId); }
    }
}
