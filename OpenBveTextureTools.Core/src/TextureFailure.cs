using System;

namespace OpenBveTextureTools.Core {
    /// <summary>Represents a texture or folder that could not be read or updated.</summary>
    public sealed record TextureFailure(string Identifier, Exception Error) {
        /// <summary>Gets a short display message without exposing any implementation-specific exception type name.</summary>
        public string Message => Identifier + ": " + Error.Message;
    }
}
