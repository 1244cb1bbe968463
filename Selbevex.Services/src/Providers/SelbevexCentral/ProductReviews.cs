/*
 * Data shapes for a product's reviews: a page bundles the overall rating, the reviews on that
 * page, a cursor for the next page and what the viewer may do, while the outcome record and the
 * rating row wrap a save and a listing's rating for their screens.
 */
using System.Text.Json;

namespace Selbevex.Services.Providers.SelbevexCentral;

public sealed class ProductReviewPage
{
    public ProductReviewAggregate? Rating { get; set; }
    /// <summary>
    /// Starts empty, so Mine and other readers of a page without reviews get nothing back instead
    /// of a null list.
    /// </summary>
    public List<ProductReview> Reviews { get; set; } = [];
    public string? Next { get; set; }
    public ProductReviewViewer? Viewer { get; set; }

    /// <summary>Your own review on this page, wherever the route sorted it.</summary>
    public ProductReview? Mine => Reviews.FirstOrDefault(review => review.Mine);
}

public sealed class ProductReviewAggregate
{
    public double Average { get; set; }
    public int Count { get; set; }
    /// <summary>
    /// Preset to five zero counts, so a rating that came back without a histogram still reads as
    /// five empty counts.
    /// </summary>
    public int[] Histogram { get; set; } = new int[5];
}

public sealed class ProductReview
{
    public string UserId { get; set; } = "";
    public string? UserName { get; set; }
    public string? UserPath { get; set; }
    public int Rating { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public int? VersionReviewed { get; set; }
    public DateTimeOffset CreatedOn { get; set; }
    public DateTimeOffset UpdatedOn { get; set; }
    public bool StillOwns { get; set; }
    public string? Reply { get; set; }
    public DateTimeOffset? RepliedOn { get; set; }
    public bool Removed { get; set; }
    public string? RemovedReason { get; set; }
    public bool Mine { get; set; }
}

public sealed class ProductReviewViewer
{
    public bool CanReview { get; set; }
    public string? Reason { get; set; }
    public bool Reviewed { get; set; }
}

public sealed class ProductReviewResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public ProductReview? Review { get; set; }
}

/// <summary>What the review screen reads back from a save or a refusal.</summary>
public sealed record ProductReviewOutcome(bool Ok, string? Error, ProductReview? Review)
{
    /// <summary>
    /// Saved never carries an error and Refused never carries a review, so Ok alone tells which of
    /// the two fields to read.
    /// </summary>
    public static ProductReviewOutcome Saved(ProductReview review) => new(true, null, review);

    public static ProductReviewOutcome Refused(string error) => new(false, error, null);
}

/// <summary>One of your listings, for the ratings screen.</summary>
public sealed class ProductRatingRow
{
    public string FourLetterCode { get; set; } = "";
    public ModuleRatingRow? Rating { get; set; }
}
