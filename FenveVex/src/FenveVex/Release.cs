namespace FenveVex
{
    sealed class Release
    {
        internal string Product, Version, Sha256, Url, Envelope;
        internal long Bytes;
        internal string[] Mirrors = new string[0];
    }
}
