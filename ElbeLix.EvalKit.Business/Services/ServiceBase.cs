/*
 * Base for business services: each one reaches the shared IServiceContext through an Args object
 * that the container builds and passes into the constructor.
 */
using ElbeLix.EvalKit.Business.Context;

namespace ElbeLix.EvalKit.Business.Services
{
    public abstract class ServiceBase
    {
        readonly Args _args;

        protected IServiceContext ServiceContext => _args.ServiceContext;

        protected ServiceBase(Args args)
        {
            _args = args;
        }

        public class Args
        {
            public IServiceContext ServiceContext { get; }

            public Args(IServiceContext serviceContext)
            {
                ServiceContext = serviceContext;
            }
        }
    }
}
