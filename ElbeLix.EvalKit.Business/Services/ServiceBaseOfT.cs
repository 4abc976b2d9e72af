namespace ElbeLix.EvalKit.Business.Services
{
    /// <summary>
    /// ServiceBase named with the service type it is used with (ProjectSettingsService); its Args are those of ServiceBase.
    /// </summary>
    public abstract class ServiceBase<T> : ServiceBase
    {
        /// <summary>
        /// Only forwards args to ServiceBase and adds no state of its own.
        /// </summary>
        protected ServiceBase(Args args) : base(args)
        {
        }
    }
}
