/*
 * Runs one small training step at construction: picks a device, builds a 1-to-32 channel 3×3
 * convolution and an Adam optimizer, passes a zero 3×3 tensor forward, computes a cross-entropy on
 * one-element tensors and takes an optimizer step. The two constructors do the same work; the one
 * given a SplashViewModel also shows each stage's text and raises its progress by 5 five times, 25
 * points in all. Nothing is kept afterwards except the splash view model.
 */
using Autofac;
using DeepManager.Structure;
using Serilog;
using TorchSharp;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Models;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.Image;
using SolviTra.Core.Infrastructure;
using SolviTra.Core.Infrastructure.DataStructures;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.NN.Services;
using SolviTra.Core.NN.Trainer;
using SolviTra.Core.TorchSharp.Module;

namespace SolviTra.Core.DeepManager.Service
{
    public class WarmingUpService:ModuleTensor
    {
        private SplashViewModel SplashViewModel { get;  }

        public WarmingUpService(SplashViewModel splashViewModel, string deviceType = "CUDA")
            : base("warmingUpNet", 1, 1, 1, 2, null)
        {
            SplashViewModel = splashViewModel;
            SplashViewModel.DetailString = "Model Warming UP - Base";
            SplashViewModel.CurrentProgressPercent+= 5;
            // CPU is the default; any string other than "CPU" asks for CUDA and falls back to CPU
            // when CUDA isn't available, so "CUDA" still runs on a machine without it.
            torch.Device device = torch.CPU;

            if (deviceType != "CPU")
            {
                device = torch.cuda.is_available() ? torch.CUDA : torch.CPU;
            }
            SplashViewModel.DetailString = $"Model Warming Up - {device}";
            SplashViewModel.CurrentProgressPercent += 5;
            // Zero padding and stride 1 on the 3×3 input leave a 1×1 output, since 3 − 3 + 1 = 1,
            // so the forward result is 1×32×1×1.
            var warmupConv2d = torch.nn.Conv2d(
                1,
                32,
                (3, 3),
                (1, 1),
                (0, 0),
                device: device
            );
            SplashViewModel.DetailString = "Model Warming Up - Optimizer";
            SplashViewModel.CurrentProgressPercent += 5;
            var warmupOptimizer = new global::TorchSharp.Modules.Adam(
                parameters: parameters(),
                lr: 0.00003,
                beta1: 0.9,
                beta2: 0.999,
                eps: 1.0e-8
            );

            // train(true) puts the module in training mode and zero_grad clears gradients before
            // the forward pass; the optimizer uses learning rate 3e-5 with betas 0.9 and 0.999.
            train(true);
            warmupOptimizer.zero_grad();

            // Byte zeros are converted to Float32 on the chosen device and viewed as batch 1,
            // channel 1, 3×3, matching the convolution's single input channel.
            var x = torch.tensor(new byte[] {
                0, 0, 0,
                0, 0, 0,
                0, 0, 0 }, dtype: torch.ScalarType.Float32, device: device)
                .view(1, 1, 3, 3);

            SplashViewModel.DetailString = "Model Warming Up - Forward";
            SplashViewModel.CurrentProgressPercent += 5;

            warmupConv2d.forward(x);

            SplashViewModel.DetailString = "Model Warming Up - Backward";
            SplashViewModel.CurrentProgressPercent += 5;

            // Prediction and target are both a single zero viewed as 1×1, one sample with one
            // class, so cross_entropy gets a same-shaped float target.
            var dummyPred = torch.tensor(new byte[] { 0 }, dtype: torch.ScalarType.Float32, device: device).view(1, 1);
            var dummyTarget = torch.tensor(new byte[] { 0 }, dtype: torch.ScalarType.Float32, device: device).view(1, 1);
            var loss = torch.nn.functional.cross_entropy(dummyPred, dummyTarget);

            warmupOptimizer.step();

        }

        public WarmingUpService(string deviceType = "CUDA")
            : base("warmingUpNet", 1, 1, 1, 2, null)
        {
            // Same steps and device rule as the constructor above, without splash reporting.
            torch.Device device = torch.CPU;
            if(deviceType != "CPU")
            {
                device = torch.cuda.is_available() ? torch.CUDA : torch.CPU;
            }
            var warmupConv2d = torch.nn.Conv2d(
                1,
                32,
                (3, 3),
                (1, 1),
                (0, 0),
                device: device
            );  
            var warmupOptimizer = new global::TorchSharp.Modules.Adam(
                parameters: parameters(),
                lr: 0.00003,
                beta1: 0.9,
                beta2: 0.999,
                eps: 1.0e-8
            );
            train(true);
            warmupOptimizer.zero_grad();
            var x = torch.tensor(new byte[] {
                0, 0, 0,
                0, 0, 0,
                0, 0, 0 }, dtype: torch.ScalarType.Float32, device : device)
                .view(1, 1, 3, 3);
            warmupConv2d.forward(x);             
            var dummyPred = torch.tensor(new byte[] { 0 }, dtype: torch.ScalarType.Float32, device: device).view(1, 1);
            var dummyTarget = torch.tensor(new byte[] { 0 }, dtype: torch.ScalarType.Float32, device: device).view(1, 1);
            var loss = torch.nn.functional.cross_entropy(dummyPred, dummyTarget);
            warmupOptimizer.step();
        }

        // The warm-up module holds no layers of its own, so its forward hands the input back.
        public override torch.Tensor forward(torch.Tensor input) => input;
    }
}
