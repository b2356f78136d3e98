using System;
using System.Reflection;
using System.Windows.Forms;
using PeldeDex;
using Ui;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldavioCalibrator.Tests
{
    /// <summary>
    /// Tests run one at a time, set above, because they share environment variables, serial ports,
    /// screen files and Application.OpenForms.
    /// </summary>
    public class FormTests
    {
        internal static T Field<T>(object owner, string name)
        {
            // Reads a private instance field by its designer name; a renamed field makes GetField
            // return null and the call throw NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        internal static MainForm ShowMainForm()
        {
            MainForm form = new MainForm();
            form.Show();
            // DoEvents runs the messages queued by Show, so work done on show is finished before
            // the test looks.
            Application.DoEvents();
            return form;
        }

        [Fact]
        public void StartBuildsTheFormWithItsResourcesAndTheChartOnShow()
        {
            using (MainForm form = ShowMainForm())
            {
                Assert.NotNull(form.BackgroundImage);
                Assert.NotNull(form.Icon);
                Assert.True(Field<Control>(form, "chartLut").Visible);
                Assert.False(Field<Control>(form, "dataGridView1").Visible);
                Assert.False(Field<RadioButton>(form, "device1Radio").Visible);
                Assert.Equal("None found", Field<Label>(form, "labelDeviceName").Text);
            }
        }

        [Fact]
        public void SystemCommandOneOpensAboutForm()
        {
            using (MainForm form = ShowMainForm())
            {
                AboutForm opened = null;
                Timer timer = new Timer { Interval = 50 };
                // The timer closes the About form from within the message loop so that the WndProc
                // call can return.
                timer.Tick += (s, e) =>
                {
                    foreach (Form open in Application.OpenForms)
                    {
                        if (open is AboutForm about)
                        {
                            // Stopped first so that a later tick does not look again.
                            timer.Stop();
                            opened = about;
                            about.Close();
                            return;
                        }
                    }
                };
                timer.Start();
                // 0x112 is WM_SYSCOMMAND; wParam 1 is the command that opens the About form.
                object[] args = { Message.Create(form.Handle, 0x112, (IntPtr)1, IntPtr.Zero) };
                typeof(Form).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
                timer.Dispose();
                Assert.NotNull(opened);
                Assert.NotNull(opened.Icon);
            }
        }

        [Fact]
        public void NextShowsTheGreyScalePageAndPrevTheChart()
        {
            using (MainForm form = ShowMainForm())
            {
                Button nextPrev = Field<Button>(form, "buttonNextPrev");
                nextPrev.PerformClick();
                Assert.False(Field<Control>(form, "chartLut").Visible);
                Assert.True(Field<Control>(form, "dataGridView1").Visible);
                Assert.Equal("<< Prev", nextPrev.Text);
                nextPrev.PerformClick();
                Assert.True(Field<Control>(form, "chartLut").Visible);
                Assert.False(Field<Control>(form, "dataGridView1").Visible);
                Assert.Equal("Next >>", nextPrev.Text);
            }
        }
    }
}
