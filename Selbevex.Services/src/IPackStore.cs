namespace Selbevex.Services;

/// <summary>A store of licensed sample packs, the packs owned there downloading from it.</summary>
public interface IPackStore
{
}
