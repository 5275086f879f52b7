/*
 * Enums for a sling's style, which ends it attaches to, and which swivels show.
 */
namespace OpenSling
{
    internal enum SlingStyle
    {
        /// <summary>
        /// Set to -1, so Black is 0 and the rest count up from there.
        /// </summary>
        Default = -1,
        Black,
        Leather,
        BlackTightener,
        Green,
        Brown,
        LeatherPadded
    }

    internal enum SlingAttach { Both, FrontOnly, BackOnly }
    internal enum SwivelShow { Both, FrontOnly, BackOnly, None }
}
