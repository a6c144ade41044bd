/*
 * Reports the ScalingService's current scaling, or 1.0 when no ScalingService instance exists.
 */
using QuickSearchCore;
using Velderix.Services;

namespace Velderix.QuickSearchServices
{
    internal sealed class QuickSearchScalingService : IQuickSearchScalingService
    {
        public double CurrentScaling
        {
            get
            {
                return ScalingService.Instance?.CurrentScaling ?? 1.0;
            }
        }
    }
}
