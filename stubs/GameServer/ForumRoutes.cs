// Plain stand-in for the game server: the Society forum (categories, threads, posts, likes).
using System;
using System.Linq;
using Game.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public static class ForumRoutes
    {
        private const int PageSize = 20;

        public static void Map(WebApplication app)
        {
            var g = Auth.Game(app);

            g.MapGet("/social/forum", (Caller me) =>
            {
                lock (me.State.Lock)
                {
                    return Results.Ok(new ForumHomeDto
                    {
                        seasonNo = 1,
                        categories = SocialStore.Categories.Select(c =>
                        {
                            var threads = me.State.Social.Threads.Where(t => t.Category == c.id).ToList();
                            var last = threads.Select(t => (Thread: t, Post: t.Posts.Last())).OrderByDescending(x => x.Post.At).FirstOrDefault();
                            return new ForumCategoryDto
                            {
                                id = c.id, title = c.title, description = c.description,
                                threads = threads.Count, posts = threads.Sum(t => t.Posts.Count),
                                lastTitle = last.Thread?.Title, lastBy = last.Post?.AuthorName, lastAt = last.Post == null ? null : State.Iso(last.Post.At),
                            };
                        }).ToArray(),
                    });
                }
            });

            // Pinned threads first, then the latest activity; search looks in the titles.
            g.MapGet("/social/forum/category/{cat}", (Caller me, string cat, int page, string search) =>
            {
                var c = SocialStore.Categories.FirstOrDefault(x => x.id == cat);
                if (c == null) return Auth.Error(404, "category_not_found", "That forum category does not exist.");
                lock (me.State.Lock)
                {
                    var q = (search ?? "").Trim();
                    var threads = me.State.Social.Threads
                        .Where(t => t.Category == cat && (q.Length == 0 || t.Title.Contains(q, StringComparison.OrdinalIgnoreCase)))
                        .OrderByDescending(t => t.Pinned).ThenByDescending(t => t.Posts.Last().At).ToList();
                    page = Page(page, threads.Count);
                    return Results.Ok(new ForumThreadsDto
                    {
                        categoryTitle = c.title, categoryDescription = c.description,
                        page = page, pageSize = PageSize, total = threads.Count,
                        threads = threads.Skip(page * PageSize).Take(PageSize).Select(Brief).ToArray(),
                    });
                }
            });

            // Page -1 is the last page, where a new reply lands.
            g.MapGet("/social/forum/thread/{id}", (Caller me, long id, int page) =>
            {
                lock (me.State.Lock)
                {
                    var t = me.State.Social.Threads.FirstOrDefault(x => x.Id == id);
                    if (t == null) return Auth.Error(404, "thread_not_found", "That thread does not exist any more.");
                    page = Page(page, t.Posts.Count);
                    return Results.Ok(new ForumThreadViewDto
                    {
                        thread = Brief(t), page = page, pageSize = PageSize, total = t.Posts.Count,
                        posts = t.Posts.Skip(page * PageSize).Take(PageSize).Select(p =>
                        {
                            var quoted = p.ReplyTo > 0 ? t.Posts.FirstOrDefault(x => x.Id == p.ReplyTo) : null;
                            return new ForumPostDto
                            {
                                id = p.Id, authorId = p.Author?.Id, authorName = p.AuthorName, body = p.Body, createdAt = State.Iso(p.At),
                                likes = p.Likes.Count, liked = p.Likes.Contains(me.Account), staff = p.Author == null,
                                replyTo = quoted?.Id ?? 0, replyName = quoted?.AuthorName, replyText = quoted?.Body,
                            };
                        }).ToArray(),
                    });
                }
            });

            g.MapPost("/social/forum/thread", (Caller me, NewThreadRequest req) =>
            {
                var title = (req.title ?? "").Trim();
                var body = (req.body ?? "").Trim();
                if (!SocialStore.Categories.Any(c => c.id == req.categoryId)) return Auth.Error(404, "category_not_found", "That forum category does not exist.");
                if (title.Length < 3 || title.Length > 80) return Auth.Error(400, "invalid_title", "The title needs 3 to 80 characters.");
                if (body.Length == 0 || body.Length > 3000) return Auth.Error(400, "invalid_post", "Write the first post (up to 3000 characters).");
                lock (me.State.Lock)
                {
                    var t = new ForumThread { Id = me.State.Social.NextId(), Category = req.categoryId, Title = title };
                    t.Posts.Add(Post(me, body, 0));
                    me.State.Social.Threads.Add(t);
                    return Results.Ok(SocialRoutes.Value("Thread posted.", t.Id.ToString()));
                }
            });

            g.MapPost("/social/forum/thread/{id}/reply", (Caller me, long id, NewPostRequest req) =>
            {
                var body = (req.body ?? "").Trim();
                if (body.Length == 0 || body.Length > 3000) return Auth.Error(400, "invalid_post", "Write your reply (up to 3000 characters).");
                lock (me.State.Lock)
                {
                    var t = me.State.Social.Threads.FirstOrDefault(x => x.Id == id);
                    if (t == null) return Auth.Error(404, "thread_not_found", "That thread does not exist any more.");
                    if (t.Locked) return Auth.Error(403, "thread_locked", "This thread is locked.");
                    t.Posts.Add(Post(me, body, t.Posts.Any(p => p.Id == req.replyTo) ? req.replyTo : 0));
                    return Results.Ok(SocialRoutes.Value("Reply posted."));
                }
            });

            // Toggles the caller's like.
            g.MapPost("/social/forum/post/{id}/like", (Caller me, long id) =>
            {
                lock (me.State.Lock)
                {
                    var p = me.State.Social.Threads.SelectMany(t => t.Posts).FirstOrDefault(x => x.Id == id);
                    if (p == null) return Auth.Error(404, "post_not_found", "That post does not exist any more.");
                    if (!p.Likes.Add(me.Account)) p.Likes.Remove(me.Account);
                    return Results.Ok(SocialRoutes.Value(""));
                }
            });
        }

        // A page within 0..last; any negative page is the last one.
        private static int Page(int page, int count)
        {
            int last = Math.Max(0, (count - 1) / PageSize);
            return page < 0 ? last : Math.Min(page, last);
        }

        private static ForumPost Post(Caller me, string body, long replyTo)
        {
            return new ForumPost
            {
                Id = me.State.Social.NextId(), Author = me.Account, AuthorName = SocialRoutes.Name(me.Account),
                Body = body, At = DateTime.UtcNow, ReplyTo = replyTo,
            };
        }

        private static ForumThreadDto Brief(ForumThread t)
        {
            var first = t.Posts[0];
            var last = t.Posts.Last();
            return new ForumThreadDto
            {
                id = t.Id, title = t.Title, authorName = first.AuthorName, createdAt = State.Iso(first.At),
                posts = t.Posts.Count, lastAt = State.Iso(last.At), lastBy = last.AuthorName, pinned = t.Pinned, locked = t.Locked,
            };
        }
    }
}
