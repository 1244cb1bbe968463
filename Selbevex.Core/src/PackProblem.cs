/*
 * Pairs a problem kind with a message; ToString labels Error kinds "Error: " and any other kind
 * "Warning: ".
 */
namespace Selbevex.Core;

public readonly record struct PackProblem(PackProblemKind Kind, string Message)
{
    public static PackProblem Error(string message) => new(PackProblemKind.Error, message);
    public static PackProblem Warning(string message)=> new(PackProblemKind.Warning, message);

    public override string ToString() => (Kind == PackProblemKind.Error ? "Error: " : "Warning: ") + Message;
}
