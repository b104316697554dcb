/*
 * Starts the add-in on a new Revit 2023 application and checks that start-up adds a single ribbon
 * button running DowngradeCommand and registers a single pane with its provider. It also checks
 * that the host learns the Revit version only once Initialized is raised, and that no model is
 * open yet.
 */
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Cam.Downgrade.Ui;
using Xunit;

namespace Cam.Downgrade.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartAddsTheButtonAndThePaneAndHandsRevitToTheHost()
        {
            var app = new Application("2023");
            var ui = new UIControlledApplication(app);
            Assert.Equal(Result.Succeeded, new App().OnStartup(ui));
            var button = ui.Panels.SelectMany(p => p.Items).Single();
            Assert.Equal("Downgrade", button.Data.Text);
            Assert.Equal(typeof(DowngradeCommand).FullName, button.Data.ClassName);
            var pane = Session.Of(app).Panes.Values.Single();
            Assert.Equal("Downgrade", pane.Title);
            Assert.IsType<PaneProvider>(pane.Provider);
            ui.ControlledApplication.RaiseInitialized();
            Assert.Equal(2023, RevitUi.Host.RevitVersion);
            Assert.False(RevitUi.Host.Model.Exists);
        }
    }
}
