namespace Braroro.Elvovia.TC.Omnia.PtvArcMapping
{
    /// <summary>
    /// Extensions to <see cref="IArcMapper"/>
    /// </summary>
    public static class IArcMapperExtensions
    {
        /// <summary>
        /// Try to get external Arc
        /// </summary>
        /// <param name="converter"></param>
        /// <param name="externalArcId"></param>
        /// <param name="arc"></param>
        /// <returns>
        /// True if there is a external Arc mapped to the given externalArcId
        /// otherwise return false
        /// </returns>
        public static bool TryGetExternalArc(this IArcMapper converter, string externalArcId, out ArcPtv arc)
        {
            // True exactly when the mapper returns a non-null arc.
            arc = converter.GetExternalArc(externalArcId);
            return arc != null;
        }
    }
}
