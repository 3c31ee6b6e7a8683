/*
 * Keeps the currently selected inspection model and initializes a given one.
 */
using SolviTra.Core.DeepManager.Core.Infomation;

namespace SolviTra.Core.NN.Services
{
    public interface IInspModelService
    {
        ProjectInfo CurrentInspModel { get; set; }

        void InitializeInspModel(ProjectInfo inspModel);
    }
}
