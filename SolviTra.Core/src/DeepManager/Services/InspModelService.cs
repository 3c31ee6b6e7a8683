/*
 * Base service that owns the current inspection project and disposes whatever project it replaces,
 * leaving initialization to subclasses.
 */
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.NN.Services;

namespace DeepManager.Services
{
    public abstract class InspModelService : IInspModelService
    {
        private ProjectInfo _currentInspModel = new ProjectInfo();

        public ProjectInfo CurrentInspModel {
            get { return _currentInspModel; }
            set {
                // Reassigning the same instance has to return here, or the live model would be
                // disposed.
                if (_currentInspModel == value)
                    return;

                ProjectInfo oldInspModel = _currentInspModel;
                _currentInspModel = value;

                // The previous model is disposed only after the field points at the new one, and
                // the null check covers an earlier null assignment.
                oldInspModel?.Dispose();
            }
        }

        public abstract void InitializeInspModel(ProjectInfo inspModel);

        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    CurrentInspModel?.Dispose();
                }
                disposedValue = true;
            }
        }

         

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
