/*
 * Specializes the generic diagnostic wrapper helper for the audio DiagWrapper type and adds no
 * members.
 */
using AudioDiag;
using Torritix.TechHub.Common.Utilities.Helpers;

namespace Torritix.TechHub.Plugins
{
    internal class AudioDiagWrapperHelper : BaseDiagWrapperHelper<DiagWrapper> {}
}
