using System.Collections.Generic;

namespace OpenBveTextureTools.Core {
    /// <summary>Successfully scanned textures and the failures from one scan.</summary>
    public sealed record TextureScanResult(IReadOnlyList<TextureInfo> Textures, IReadOnlyList<TextureFailure> Failures);
}
