namespace Bars.Gameplay
{
    /// <summary>
    /// What keeps a save from being read or altered outside the game: Protect seals the encoded
    /// career, and Unprotect opens it again or throws on a file that was changed.
    /// </summary>
    public interface ISaveProtection
    {
        byte[] Protect(byte[] plain);
        byte[] Unprotect(byte[] sealedBytes);
    }
}
