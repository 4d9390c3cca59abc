namespace Ralvotor.Core.Shell;

public static class WindowPages
{
    /// What a window shows right now. A fresh install's first window IS the
    /// tour.
    public static WindowPage Now(
        bool onboarded, bool usesGateway, bool kernelHasBeenReady,
        bool kernelProblem, bool signedIn) =>
        !onboarded ? WindowPage.Tour
        : !usesGateway ? WindowPage.Tabs
        : !kernelHasBeenReady ? (kernelProblem ? WindowPage.Tabs : WindowPage.Starting)
        : !signedIn ? WindowPage.SignIn
        : WindowPage.Tabs;
}
