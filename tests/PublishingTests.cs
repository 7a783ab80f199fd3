/*
 * Pins down the publishing rules. AutoPublishScheduler decides when a session is due: edits wait
 * out a quiet period, explicit requests are served at once, and failures are retried on a fixed
 * back-off. PageStatus turns a local PublishRecord plus the website's listing into a PageState,
 * then into the words and action shown. PublishLedger saves records per session id, PublishingKey
 * cleans pasted keys, and ShareException maps HTTP status codes to messages and a retry flag.
 * Times are passed in from the fixed instant T, so nothing depends on the clock.
 */
using System.Text.Json;
using D4BuildGenerator.Sharing;

namespace D4BuildGenerator.Tests;

public sealed class PublishingTests : IDisposable
{
    /// <summary>
    /// Fixed UTC instant that every scheduling call is measured from.
    /// </summary>
    private static readonly DateTime T = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly string _dir = Directory.CreateTempSubdirectory("publishing-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Edits_wait_for_the_quiet_period_and_a_request_is_not_delayed_by_them()
    {
        var scheduler = new AutoPublishScheduler();
        // edited changes at T; asked is requested at T and then edited at T+5.
        scheduler.Changed("edited", T);
        scheduler.Requested("asked", T);
        scheduler.Changed("asked", T.AddSeconds(5));

        // The request is due at once even though it was edited 5 s earlier; the third Due field is
        // the number that RetryLater received, 0 for a first try.
        Assert.Equal(new AutoPublishScheduler.Due("asked", true, 0), scheduler.Next(T.AddSeconds(5), busy: false));
        // At T+19 edited has waited 19 s, one short of the 20-second quiet period.
        Assert.Null(scheduler.Next(T.AddSeconds(19), busy: false));
        // While busy is true nothing is handed out, even though edited is due.
        Assert.Null(scheduler.Next(T.AddSeconds(20), busy: true));
        // At T+20 and idle, edited is due, and once returned it is no longer waiting.
        Assert.Equal(new AutoPublishScheduler.Due("edited", false, 0), scheduler.Next(T.AddSeconds(20), busy: false));
        Assert.False(scheduler.IsWaiting("edited"));
    }

    [Fact]
    public void Failures_retry_after_30_s_2_min_and_10_min_then_are_abandoned_most_overdue_first()
    {
        var scheduler = new AutoPublishScheduler();
        // The second argument picks the delay counted from the given failure time: 1 gives 30 s, 2
        // gives 2 min and 3 gives 10 min. 4 is past the last step, so RetryLater returns false and
        // drops d.
        Assert.True(scheduler.RetryLater("a", 1, requested: true, T));
        Assert.True(scheduler.RetryLater("b", 2, requested: false, T.AddMinutes(-5)));
        Assert.True(scheduler.RetryLater("c", 3, requested: false, T));
        Assert.False(scheduler.RetryLater("d", 4, requested: false, T));

        // b failed 5 min before T with a 2-minute delay, so at T+29 s it is 3 min overdue and
        // comes first.
        Assert.Equal("b", scheduler.Next(T.AddSeconds(29), busy: false)?.SessionId);
        // Each call returns at most one session, and a, due at T+30 s, is not yet due.
        Assert.Null(scheduler.Next(T.AddSeconds(29), busy: false));
        Assert.Equal(new AutoPublishScheduler.Due("a", true, 1), scheduler.Next(T.AddSeconds(30), busy: false));
        // c becomes due exactly at T+10 min, not one second before.
        Assert.Null(scheduler.Next(T.AddMinutes(10).AddSeconds(-1), busy: false));
        Assert.Equal("c", scheduler.Next(T.AddMinutes(10), busy: false)?.SessionId);
        Assert.False(scheduler.IsWaiting("d"));
    }

    [Fact]
    public void The_page_state_comes_from_the_record_and_the_listing()
    {
        // The record's hash is upper case while the compared hash is lower case; the UpToDate case
        // below shows that the comparison ignores case.
        var record = new PublishRecord("page1", "https://builds.example/page1", "v1", "ABCD", "token", false);

        // With no listing entry the page counts as not published, even though a local record
        // exists.
        Assert.Equal(PageState.NotPublished, PageStatus.Of(record, null, "abcd"));
        // A listed page with no local record, or one whose id differs from the record's, is
        // treated as published elsewhere.
        Assert.Equal(PageState.PublishedElsewhere, PageStatus.Of(null, new PublishedBuild("page1", "v1"), "abcd"));
        Assert.Equal(PageState.PublishedElsewhere, PageStatus.Of(record, new PublishedBuild("page2", "v1"), "abcd"));
        // The same page with a different version on the site counts as changed there, which
        // outranks the local hash difference.
        Assert.Equal(PageState.ChangedOnWebsite, PageStatus.Of(record, new PublishedBuild("page1", "v2"), "ffff"));
        Assert.Equal(PageState.HasChanges, PageStatus.Of(record, new PublishedBuild("page1", "v1"), "ffff"));
        Assert.Equal(PageState.UpToDate, PageStatus.Of(record, new PublishedBuild("page1", "v1"), "abcd"));
        // A null local hash counts as unchanged.
        Assert.Equal(PageState.UpToDate, PageStatus.Of(record, new PublishedBuild("page1", "v1"), null));
        Assert.True(PageStatus.MayAutoUpdate(PageState.HasChanges, 3));
        // Auto update needs pending changes and a positive item count; a page changed on the
        // website is not auto-updated here.
        Assert.False(PageStatus.MayAutoUpdate(PageState.HasChanges, 0) || PageStatus.MayAutoUpdate(PageState.ChangedOnWebsite, 3));
    }

    [Fact]
    public void The_view_words_and_actions_follow_the_job_then_the_state()
    {
        // Local helper that supplies defaults; the null-forgiving job lets the state alone decide
        // the view when no job is given.
        PageView View(PageState state, PublishJob? job = null, int items = 2, bool auto = false) =>
            PageStatus.View(state, job!, items, auto);

        // A running job overrides the page state: Waiting shows busy text even for an up-to-date
        // page.
        Assert.Equal(new PageView("Waiting…", "Waiting for the capture to finish…", PageTone.Busy, PublishAction.None, true, true), View(PageState.UpToDate, new PublishJob.Waiting()));
        // Progress is rounded to a whole percent and clamped: 0.456 shows 46%, 1.7 shows 100% and
        // −0.2 shows 0%.
        Assert.Equal("Uploading… 46%", View(PageState.NotPublished, new PublishJob.Uploading(0.456)).RailText);
        Assert.Equal("Uploading… 100%", View(PageState.NotPublished, new PublishJob.Uploading(1.7)).RailText);
        Assert.Equal("Uploading… 0%", View(PageState.NotPublished, new PublishJob.Uploading(-0.2)).RailText);
        // A transient failure (second argument true) offers Retry with the error tone, and a retry
        // notice follows the message.
        Assert.Equal(new PageView("Retrying soon", "Offline. It will try again shortly.", PageTone.Error, PublishAction.Retry, false, true), View(PageState.NotPublished, new PublishJob.Failed("Offline.", true)));
        // A failure that is not transient cannot be cancelled and offers Try again.
        Assert.Equal(("Not uploaded", false, "Try again"), (View(PageState.HasChanges, new PublishJob.Failed("No.", false)) is var f ? (f.ListLabel, f.CanCancel, f.ActionLabel) : default));

        // With no job, zero items leaves nothing to publish, so there is no action.
        Assert.Equal((PublishAction.None, "Not published — capture something first."), (View(PageState.NotPublished, items: 0).Action, View(PageState.NotPublished, items: 0).RailText));
        Assert.Equal(("Publish", false), (View(PageState.NotPublished).ActionLabel, View(PageState.NotPublished).HasLink));
        Assert.Equal(new PageView("Published", "Published · up to date", PageTone.Ok, PublishAction.None, true, false), View(PageState.UpToDate));
        // A published page that now has zero items reports that it was emptied and offers no
        // action.
        Assert.Equal(("Published · emptied", PublishAction.None), (View(PageState.HasChanges, items: 0).ListLabel, View(PageState.HasChanges, items: 0).Action));
        // auto only changes the wording; the manual Update page action stays.
        Assert.Equal(("Published · has changes, updating shortly", "Update page"), (View(PageState.HasChanges, auto: true).RailText, View(PageState.HasChanges, auto: true).ActionLabel));
        Assert.Equal("Published · has changes", View(PageState.HasChanges).RailText);
        Assert.Equal(("Changed on website", "Replace with this version…"), (View(PageState.ChangedOnWebsite).ListLabel, View(PageState.ChangedOnWebsite).ActionLabel));
        Assert.Equal(("Published (not from this PC)", PublishAction.Replace), (View(PageState.PublishedElsewhere).RailText, View(PageState.PublishedElsewhere).Action));
    }

    [Fact]
    public void The_ledger_survives_a_new_instance_and_forgets_on_request()
    {
        // The field values are opaque here; only record equality is compared.
        var record = new PublishRecord("p", "u", "v1", "hash", "token", true);
        var ledger = new PublishLedger(_dir);
        ledger.Set("s1", record);
        ledger.Set("s2", record with { PublishedId = "q" });
        ledger.Set("s3", record);

        // A fresh instance over the same folder reads what the first one wrote.
        Assert.Equal(record, new PublishLedger(_dir).Get("s1"));
        ledger.Remove("s1");
        // KeepOnly drops s3, the only other remaining entry, because s1 was already removed.
        ledger.KeepOnly(["s2"]);
        var reopened = new PublishLedger(_dir);
        Assert.Equal(("q", null, null), (reopened.Get("s2")?.PublishedId, reopened.Get("s1"), reopened.Get("s3")));

        File.WriteAllText(Path.Combine(_dir, "publishing.json"), "{ damaged");
        // A damaged file is read as empty rather than throwing.
        Assert.Null(new PublishLedger(_dir).Get("s2"));
    }

    [Fact]
    public void A_pasted_key_is_normalized_or_refused()
    {
        // Surrounding spaces and a Bearer prefix are stripped; letters, digits, underscores and
        // hyphens are kept.
        Assert.Equal("abcdefghij_KLMNOPQRS-0123", PublishingKey.Normalize("  Bearer abcdefghij_KLMNOPQRS-0123 "));
        // A 13-character key, a key with a space or a plus inside it, and null are all refused
        // with null.
        Assert.Null(PublishingKey.Normalize("short_key_123"));
        Assert.Null(PublishingKey.Normalize("abcdefghij KLMNOPQRS+0123"));
        Assert.Null(PublishingKey.Normalize(null));
    }

    [Fact]
    public void Failed_publishes_say_whether_to_retry_and_the_answer_is_read()
    {
        // 401 marks the key as refused and not worth retrying, while 503 and 500 are transient.
        var refused = ShareException.FromStatus(401, null, "builds.example");
        Assert.True(refused.KeyRefused);
        Assert.False(refused.Transient);
        Assert.True(ShareException.FromStatus(503, null, "builds.example").Transient);
        // For 403 a server message replaces the default text, and for 422 it is appended to a
        // fixed prefix.
        Assert.Equal("Someone else published that.", ShareException.FromStatus(403, null, "h").Message);
        Assert.Equal("Not yours.", ShareException.FromStatus(403, "Not yours.", "h").Message);
        Assert.Equal("The publishing server rejected this build: bad slot", ShareException.FromStatus(422, "bad slot", "h").Message);
        // An unmapped status falls back to host, code and message, and it is not transient.
        var teapot = ShareException.FromStatus(418, "I'm a teapot", "builds.example");
        Assert.Equal(("builds.example answered 418: I'm a teapot", false), (teapot.Message, teapot.Transient));
        Assert.True(ShareException.FromStatus(500, null, "h").Transient);

        // Web defaults use camelCase and case-insensitive names, so the lowercase JSON keys bind
        // to the record's properties; PublishedUtc is set outside the constructor.
        var result = JsonSerializer.Deserialize<PublishResult>(
            """{"id":"p1","sourceId":"s1","url":"https://builds.example/p1","updated":true,"publishedUtc":"2026-06-01T12:00:00Z"}""",
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        Assert.Equal(new PublishResult("p1", "s1", "https://builds.example/p1", true) { PublishedUtc = "2026-06-01T12:00:00Z" }, result);
    }
}
