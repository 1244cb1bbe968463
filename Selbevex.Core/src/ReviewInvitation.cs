namespace Selbevex.Core;

/// <summary>The review control a product page offers, its label, and why when it offers none.</summary>
public sealed record ReviewInvitation(ReviewOffer Offer, string Label, string Reason = "");
