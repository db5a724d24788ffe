using System;

namespace Cyvitix.Base
{
    /// <summary>
    /// A long running action, such as a download, whose progress can be shown and cancelled.
    /// </summary>
    public interface IActivityReporter
    {
        string ObjectName { get; }
        string ObjectType { get; }
        string ObjectDomain { get; }
        string ActionVerb { get; }
        string TotalActionSize { get; }
        string ActionCompletedSize { get; }
        string SizeUnits { get; }
        double PercentComplete { get; }
        string ProgressRate { get; }
        string EstTimeToComplete { get; }

        event Action<IActivityReporter> ActionComplete;

        void CancelAction();
    }
}
