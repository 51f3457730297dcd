/*
 * Pairs two strings, Od and Do; a default instance holds two nulls.
 */
namespace Galtalio
{
    public struct PovezavaOdseka
    {
        public string Od;
        public string Do;
    }
}
