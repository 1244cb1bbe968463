using System.Globalization;

namespace Selbevex.Core;

/// <summary>
/// The deterministic part of the in-studio review surface, kept beside the
/// store's own score machinery ([StoreArtwork]) so both platforms agree on
/// what "3 of 5" means and on when to offer a blank review card — and so
/// the cases can be checked without a UI.
/// </summary>
public static class ProductReviews
{
    /// <summary>Filled stars, out of. The server clamps ratings to 1–5; this
    /// is the same ceiling, here for the UI.</summary>
    public const int MaxStars = 5;

    /// <summary>Generous enough for "Tight little acid line inspired by
    /// early-90s raves" and short enough that a headline stays one line.</summary>
    public const int TitleMax = 120;

    /// <summary>A review is a paragraph or two — what it *feels* like to use
    /// the instrument, not an essay.</summary>
    public const int BodyMax = 4000;

    /// <summary>"4.5 · 12 reviews", or "No reviews yet" so an unrated
    /// listing reads as such rather than as a blank.</summary>
    public static string Summary(double average, int count)
    {
        // Only the count is checked here, so a count above zero with an average of 0 still prints
        // "0.0" instead of "No reviews yet".
        return count > 0 ? $"{Score(average)} · {CountLabel(count)}" : "No reviews yet";
    }

    /// <summary>
    /// The number is formatted with the invariant culture, so a count of 1200 reads "1200 reviews"
    /// with no locale separator.
    /// </summary>
    public static string CountLabel(int count) => count == 1 ? "1 review" : count.ToString(CultureInfo.InvariantCulture) + " reviews";

    /// <summary>The average, clamped to the star range, to one decimal —
    /// always with the decimal, so "4.0" and "4.5" line up.</summary>
    public static string Score(double average)
    {
        // The clamp runs before rounding, so 5.3 shows as "5.0" and -1 as "0.0". The fixed "0.0"
        // format under the invariant culture always gives one decimal with a point, whatever the
        // device locale.
        return Math.Round(Clamp(average), 1).ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>Filled stars: the average clamped to 0..<see cref="MaxStars"/>,
    /// unrounded, so a 3.6 draws three stars and most of a fourth.</summary>
    public static float Stars(double average) => (float)Clamp(average);

    /// <summary>How tall star `star`'s bar on the 5→1 histogram should be,
    /// as a fraction of the fullest bar — not of the total: a listing with
    /// one mediocre review should not read as "everyone loves this".
    /// `star` is 1-based, `histogram` is its [StoreArtwork.RatingHistogram] —
    /// index `star - 1`. A missing or all-zero histogram collapses to 0,
    /// never a divide-by-zero NaN.</summary>
    public static float HistogramFraction(IReadOnlyList<int> histogram, int star)
    {
        // A star outside 1..Count returns 0 rather than throwing, so a histogram shorter than five
        // entries simply draws empty bars for the stars it lacks.
        if (histogram is null || star < 1 || star > histogram.Count) return 0;
        var fullest = 0;
        foreach (var count in histogram) if (count > fullest) fullest = count;
        // Divides by the fullest bar, not the sum: a histogram of [0, 0, 1, 0, 3] gives star 3 a
        // bar of 1/3 and star 5 a full bar. The guard above leaves fullest at 0 only when no count
        // is positive, so that case returns 0 instead of dividing.
        return fullest > 0 ? (float)histogram[star - 1] / fullest : 0;
    }

    /// <summary>Decides what, if anything, the review control on a product
    /// page offers. Pure, so the eligibility cases can be checked without a
    /// UI — [ReviewsSection] only *displays* these three outcomes.</summary>
    /// <param name="viewerKnown">False while anonymous or while the account
    /// state has not loaded yet — both of which mean "not a viewer we know",
    /// not "ineligible".</param>
    /// <param name="canReview">The server's own verdict: owns the module and
    /// did not make it. The server is the authoritative gate; this only
    /// decides whether to *offer* the control.</param>
    /// <param name="reviewed">True when this viewer already has a review,
    /// which turns a blank card into "Edit your review".</param>
    /// <param name="reason">Why, in the server's words, when canReview is false.</param>
    public static ReviewInvitation Decide(bool viewerKnown, bool canReview, bool reviewed, string reason)
    {
        // A viewer we don't know is offered no control, only a pointer to signing in.
        if (!viewerKnown) return new ReviewInvitation(ReviewOffer.None, "", "Sign in to selbevex central to review what you own.");

        // When the server says yes, the reason is not consulted at all, because an eligible viewer
        // has nothing to be told why.
        if (canReview)
            return reviewed
                ? new ReviewInvitation(ReviewOffer.Edit, "Edit your review")
                : new ReviewInvitation(ReviewOffer.Write, "Write a review");

        // A review is already here (someone who owns it once and no longer could, say):
        // showing *why there isn't one to write* above a list containing that very
        // review would read as the two contradicting each other.
        return reviewed ? new ReviewInvitation(ReviewOffer.Edit, "Edit your review", Reason(reason)) : new ReviewInvitation(ReviewOffer.None, "", Reason(reason));
    }

    /// <summary>The server's reason, said to a person rather than to the API.
    /// Kept beside <see cref="Decide"/> rather than in the page, so the
    /// reasons that can actually come back are checkable without a UI.</summary>
    public static string Reason(string serverReason)
    {
        static bool Has(string s, string value) => s.Contains(value, StringComparison.OrdinalIgnoreCase);

        // A null reason becomes empty and then takes the generic ownership message, the same as a
        // blank one.
        var reason = (serverReason ?? "").Trim();
        if (reason.Length == 0) return "Only people who own this can review it.";
        // A creator cannot review their own work — say *why*, because "it won't let me"
        // reads as a bug when it is a rule. Checked before the owns case: a creator who
        // owns their own module would otherwise be asked to buy it.
        if (Has(reason, "your own")) return "You made this one — a creator doesn't get to review their own work.";
        // This is checked after "your own" on purpose, since a creator's reason can also contain
        // "own this" and would then be told to buy their own module.
        if (Has(reason, "own this")) return "Only people who own this can review it — get it first.";
        // A module the server has no listing for has nothing to review.
        if (Has(reason, "No such product")) return "selbevex central has no product for this module, so there is nothing to review.";
        // An unrecognised reason passes through trimmed but otherwise unchanged, so new server
        // wording still reaches the viewer instead of being swallowed.
        return reason;
    }

    /// <summary>Why a review cannot be submitted, or `null` when it can —
    /// checked before the request goes out, so a refused review never
    /// leaves the text box. The server enforces the same limits.</summary>
    public static string? Refuse(int rating, string title, string body)
    {
        if(rating < 1 || rating > MaxStars)
            return "Pick a rating from one to five stars.";

        // Lengths are measured after trimming, so padding spaces never push a review over the
        // limit. A null title or body counts as empty, so only the rating can ever refuse a blank
        // review.
        if((title ?? "").Trim().Length > TitleMax)
            return $"The headline is over {TitleMax} characters.";

        if((body ?? "").Trim().Length > BodyMax)
            return $"The review is over {BodyMax} characters.";

        return null;
    }

    /// <summary>Who wrote it, as a single line: "name · v3 · 12 May 2024".
    /// The version is only named when the server knows one, so a review of
    /// an item described by [ReviewQuery.Title] rather than by a module
    /// does not quote a version that was never there.</summary>
    public static string Byline(string? userName, int? versionReviewed, DateTimeOffset? when = null)
    {
        var parts = new List<string> { string.IsNullOrWhiteSpace(userName) ? "someone" : userName.Trim() };

        // A null, zero or negative version is left out, so a byline never reads "v0".
        if (versionReviewed is > 0)
            parts.Add($"v{versionReviewed.Value.ToString(CultureInfo.InvariantCulture)}");

        // The date is converted to the device's local time before formatting, so a review posted
        // near midnight UTC may show a different day in different places.
        if (when is not null) parts.Add(when.Value.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture));
        return string.Join(" · ", parts);
    }

    /// <summary>A link to the full list when the store page holds more than `shown`.</summary>
    public static string? SeeAll(int total, int shown)
    {
        // This returns null when everything is already shown, including when total is less than
        // shown, so callers draw no link at all.
        return total > shown ? $"See all {total.ToString(CultureInfo.InvariantCulture)} on the store page →" : null;
    }

    /// <summary>
    /// NaN compares false both ways and so passes through the clamp unchanged.
    /// </summary>
    static double Clamp(double average) => average < 0 ? 0 : average > MaxStars ? MaxStars : average;
}
