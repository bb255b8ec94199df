/*
 * Enforces a one-way lifecycle for derived objects: not initialized, then initialized, then
 * terminated. Initialize may succeed once and never after termination. Terminate succeeds only
 * between the two. The public flags record the current stage.
 */
using System;

namespace SharedUtils
{
    internal class InitializableLifeCycleObject
    {
        private bool terminated;
        private bool initialized;

        /// <summary>
        /// This throws on a second call and also after Terminate, so an object cannot be revived.
        /// </summary>
        protected void Initialize()
        {
            if (Initialized)
            {
                throw new InvalidOperationException("Não é possível inicializar o objeto já foi inicializado anteriormente.");
            }

            if (Terminated)
            {
                throw new InvalidOperationException("Não é possível inicializar o objeto pois o objeto já foi terminado anteriormente.");
            }

            Initialized = true;
        }

        /// <summary>
        /// Overrides must call this base method, or Terminated stays false and the state checks
        /// still allow the object to be used.
        /// </summary>
        protected virtual void Terminate()
        {
            ValidateInicializedOperation();

            Terminated = true;
        }

        private void ValidateInicializedOperation()
        {
            if (!CanCallInitializedOperation)
            {
                throw new InvalidOperationException("Não é possível executar esta operação, objeto não inicializado ou já terminado.");
            }
        }

        /// <summary>
        /// This is true only in the window after Initialize and before Terminate.
        /// </summary>
        private bool CanCallInitializedOperation { get { return Initialized && !Terminated; } }

        public bool Terminated
        {
            get
            {
                return terminated;
            }

            internal set
            {
                terminated = value;
            }
        }

        public bool Initialized
        {
            get
            {
                return initialized;
            }

            internal set
            {
                initialized = value;
            }
        }
    }
}
