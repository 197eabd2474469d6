/*
 * Checks that the about button starts the about window on a separate thread and that a second
 * click reuses the same thread and window. Private fields are read by reflection, and the test
 * polls because the window is created asynchronously.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public sealed class AboutTests
{
    /// <summary>
    /// OnClick is protected, so calling it by reflection raises Click without the button being
    /// shown.
    /// </summary>
    private static void Click(Control control)
    {
        TestSupport.Call(typeof(Control), control, "OnClick", EventArgs.Empty);
    }

    [Fact]
    public void TheAboutButtonOpensOneAboutWindowOnAThreadOfItsOwn()
    {
        TestSupport.UseNewDataFolder();
        using (SearchForm form = new SearchForm("/nonexistent/Эврика.exe"))
        {
            Button button = (Button)TestSupport.Field(form, "aboutButton");
            Click(button);
            Thread thread = (Thread)TestSupport.Field(form, "aboutThread");
            AboutForm window = null;
            // Polls up to 100 times at 50 ms, about five seconds, until the other thread has set
            // the field and created the handle.
            for (int wait = 0; wait < 100 && (window == null || !window.IsHandleCreated); wait++)
            {
                Thread.Sleep(50);
                window = (AboutForm)TestSupport.Field(form, "aboutWindow");
            }
            Assert.NotNull(window);
            Assert.NotSame(Thread.CurrentThread, thread);
            Assert.Equal("О программе", window.Text);

            Click(button);
            Assert.Same(thread, TestSupport.Field(form, "aboutThread"));
            Assert.Same(window, TestSupport.Field(form, "aboutWindow"));

            // The window belongs to the about thread, so Close is marshalled there; Join then
            // waits up to 5000 ms for that thread to end.
            window.Invoke((MethodInvoker)delegate { window.Close(); });
            Assert.True(thread.Join(5000));
        }
    }
}
