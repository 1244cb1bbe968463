using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>A <c>route.send</c> or <c>route.target</c> in a graph level; targets read the sends on their channel.</summary>
internal sealed class RouteNode : GraphNode
{
    private readonly List<RouteNode> _sends = new();

    public RouteNode(ModuleInstance instance, ModuleDescriptor descriptor) : base(instance, descriptor.Ports) { }

    private bool IsTarget => Instance!.ModuleTypeId == RouteModules.TargetTypeId;

    private float Channel => MathF.Round(Instance!.Params.GetValueOrDefault("channel"));

    /// <summary>Pairs each target in a level with the sends on its channel, which render before it.</summary>
    public static void Link(IEnumerable<GraphNode> nodes)
    {
        var routes = nodes.OfType<RouteNode>().ToList();
        foreach (var target in routes.Where(r => r.IsTarget))
            foreach (var send in routes.Where(r => !r.IsTarget && r.Channel == target.Channel))
            {
                target._sends.Add(send);
                target.After.Add(send);
            }
    }

    public override void Render(GraphContext ctx, int n)
    {
        if (IsTarget) Set(1, _sends.Sum(send => send.C(0)));
    }
}
