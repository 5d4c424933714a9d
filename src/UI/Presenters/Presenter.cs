/*
 * Base for presenters: keeps the view given at construction; Dispose resets it to the type's
 * default and sets Disposed, which subclasses check before using it.
 */
using System;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public abstract class Presenter<TView> : IDisposable where TView : IView
    {
        protected Presenter(TView view)
        {
            this.view = view;
        }

        protected TView view {
            get; private set;
        }

        protected bool Disposed {
            get; private set;
        }

        public virtual void Dispose()
        {
            view = default(TView);
            Disposed = true;
        }
    }

}
