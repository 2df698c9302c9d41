/*
 * Runs a splash-style bootstrapper window that plays a timed chain of opacity animations, then
 * fetches two text files from a configured server and acts on what they contain. The first
 * download is a newline-separated list of file URLs and the second is a build marker. A shared
 * stage counter tells the single WebClient's completion and progress handlers which of the two has
 * just arrived. A marker of "1" rebuilds a local folder from the listed files, "0" just shuts
 * down, and any other value fetches one update file; each of these ends in the same fade-out and
 * process exit, while a rotating caption loop runs until the updates flag is cleared.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Net;
using System.IO.Compression;

namespace AlleVex
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Because start is async void, the constructor returns at its first await, and the
            // rest of the sequence continues on the UI dispatcher after the window exists.
            start();
        }

        /// <summary>
        /// Puts the percentage first, so print("Cleaning", 25) shows "25% | Cleaning". The percent
        /// is not clamped and is shown exactly as passed.
        /// </summary>
        void print(string text, int percent)
        {
            status.Content = percent + "% | " + text;
        }

        /// <summary>
        /// Dims the info label to half opacity over 140 ms, swaps the text once a delay of the same
        /// length has passed, then fades it back to full. Callers do not wait for it, and the
        /// caption loop spaces its calls 3000 ms apart so the fades do not overlap.
        /// </summary>
        private async void change(string text)
        {
            var oAnim = new DoubleAnimation()
            {
                To = 0.5,
                From = 1,
                AutoReverse = false,
                Duration = TimeSpan.FromMilliseconds(140),
            };
            info.BeginAnimation(OpacityProperty, oAnim);
            await Task.Delay(140);
            info.Content = text + "™️";
            // Reverses the range on the same animation object so the second run brings the label
            // from 0.5 back to 1.
            oAnim.From = 0.5;
            oAnim.To = 1;
            info.BeginAnimation(OpacityProperty, oAnim);
        }

        /// <summary>
        /// One client serves both string downloads, because the handlers attached in start must see
        /// the stage 1 completion and the stage 2 completion.
        /// </summary>
        private WebClient wc = new WebClient();
        /// <summary>
        /// Read from the app config key "UpdateServer". The other URLs are formed by appending file
        /// names, so the value must end with a slash. It is static so it is set before the instance
        /// field initializers that read it.
        /// </summary>
        private static string UpdateServer = System.Configuration.ConfigurationManager.AppSettings["UpdateServer"];
        /// <summary>
        /// Starts as the URL of the file list and is overwritten with the list's contents once
        /// stage 1 completes.
        /// </summary>
        private string Downloadinfo = UpdateServer + "download-info.txt";
        /// <summary>
        /// Starts as the URL of the marker file and is later replaced by the trimmed marker text.
        /// </summary>
        private string BuildVersion = UpdateServer + "build.txt";
        /// <summary>
        /// Keeps the caption loop at the end of start running; each branch that exits clears it
        /// first.
        /// </summary>
        private bool updates = true;
        private async void start()
        {
            // 0 during the intro, 1 while the file list downloads, 2 while the marker downloads.
            // Both handlers read it to pick their branch and their progress range.
            var stage = 0;
            var oAnim2 = new DoubleAnimation()
            {
                To = 1,
                From = 0,
                AutoReverse = false,
                Duration = TimeSpan.FromMilliseconds(220),
            };

            var oAnim = new DoubleAnimation()
            {
                To = 1,
                From = 0,
                AutoReverse = false,
                Duration = TimeSpan.FromMilliseconds(700),
            };

            // The intro is a fixed timeline of delays; each await returns to the UI thread, so the
            // animation calls are made from the dispatcher.
            await Task.Delay(300);
            logo1.BeginAnimation(OpacityProperty, oAnim2);
            await Task.Delay(600);
            Main.BeginAnimation(OpacityProperty, oAnim2);
            await Task.Delay(250);
            // Swaps the two logos by setting opacity directly and hides logo1 so only logo2
            // remains visible.
            logo2.Opacity = 1;
            logo1.Opacity = 0;
            logo1.Visibility = Visibility.Hidden;
            await Task.Delay(300);
            // "animate1" must be defined in the window's resources, because FindResource throws if
            // the key cannot be found.
            var storyboard = this.FindResource("animate1") as Storyboard;
            storyboard.Begin();
            await Task.Delay(1200);
            proto.BeginAnimation(OpacityProperty, oAnim);
            await Task.Delay(1300);
            // Shortened only after proto's 700 ms fade has started, so Logo, info and status fade
            // in over 200 ms.
            oAnim.Duration = TimeSpan.FromMilliseconds(200);
            Logo.BeginAnimation(OpacityProperty, oAnim);
            await Task.Delay(320);
            info.BeginAnimation(OpacityProperty, oAnim);
            await Task.Delay(450);
            status.BeginAnimation(OpacityProperty, oAnim);
            await Task.Delay(500);
            // These percentages are timed steps and are not tied to any work.
            print("Initializing Bootstrapper", 25);
            await Task.Delay(200);
            print("Initializing Bootstrapper", 50);
            await Task.Delay(200);
            print("Initializing Bootstrapper", 75);
            await Task.Delay(200);
            print("Initializing Bootstrapper", 100);
            await Task.Delay(140);
            print("Downloading Server", 0);
            // Set before the handlers are attached and before the first download starts, so the
            // first progress events fall in the 0–50 range.
            stage = 1;
            # region progress
            // An error at either stage shows Critical Error and returns. The window stays open and
            // the caption loop keeps running, because updates is still true.
            wc.DownloadStringCompleted += async (s, f) => {
                if (f.Error != null)
                {
                    print("Critical Error", 100);
                    return;
                }
                if (stage == 1)
                {
                    // The stage is advanced before the second download starts, so that download's
                    // progress events map to 50–100.
                    stage = 2;
                    // Removing "\r" lets CRLF line endings split cleanly on '\n' later.
                    Downloadinfo = f.Result.Replace("\r", "");
                    wc.DownloadStringAsync(new Uri(BuildVersion));
                }
                else
                {
                    // Trimmed so that a trailing newline or spaces still compare exactly with "1"
                    // or "0".
                    BuildVersion = f.Result.Trim();
                    await Task.Delay(250);
                    print("Scanning Server", 0);
                    // A list made only of blank lines passes this check, but every entry is
                    // skipped later and no per-file completion handler ever runs.
                    if (Downloadinfo == "")
                    {
                        print("Critical Error", 100);
                    }
                    else
                    {
                        await Task.Delay(150);
                        print("Scanning Server", 50);
                        await Task.Delay(150);
                        // "1" runs the full install, "0" shuts down, and any other value runs the
                        // update branch.
                        if (BuildVersion != "1")
                        {
                            // Shows the offline status for 1.5 s, runs a timed cleaning display,
                            // fades out and exits without touching any files.
                            if (BuildVersion == "0")
                            {
                                print("Scanning Server", 100);
                                await Task.Delay(250);
                                status.Content = "Garvibex Offline";
                                await Task.Delay(1500);
                                print("Cleaning", 0);
                                await Task.Delay(250);
                                print("Cleaning", 25);
                                await Task.Delay(250);
                                print("Cleaning", 50);
                                await Task.Delay(250);
                                print("Cleaning", 100);
                                await Task.Delay(400);

                                // Fades the window out. The same sequence is repeated at the end
                                // of the other two branches.
                                var oAnim3 = new DoubleAnimation()
                                {
                                    To = 0,
                                    From = 1,
                                    AutoReverse = false,
                                    Duration = TimeSpan.FromMilliseconds(220),
                                };

                                // The caption loop checks this flag only after each 3000 ms wait,
                                // so it may still run one more caption change during the fade.
                                updates = false;
                                await Task.Delay(200);
                                info.BeginAnimation(OpacityProperty, oAnim3);
                                await Task.Delay(500);
                                status.BeginAnimation(OpacityProperty, oAnim3);
                                await Task.Delay(320);
                                Logo.BeginAnimation(OpacityProperty, oAnim3);
                                await Task.Delay(600);
                                // Set before proto starts, so proto fades over 700 ms, and reset
                                // to 220 ms before Main fades.
                                oAnim3.Duration = TimeSpan.FromMilliseconds(700);
                                var storyboard2 = this.FindResource("animate2") as Storyboard;
                                storyboard2.Begin();
                                proto.BeginAnimation(OpacityProperty, oAnim3);
                                await Task.Delay(1900);
                                oAnim3.Duration = TimeSpan.FromMilliseconds(220);
                                Main.BeginAnimation(OpacityProperty, oAnim3);
                                await Task.Delay(500);
                                // Ends the process at once with exit code 0.
                                Environment.Exit(0);
                            }
                            else
                            {
                                print("Scanning Server", 100);
                                await Task.Delay(150);
                                print("Updating Bootstrapper", 0);
                                try
                                {
                                    var last = wc.DownloadString(UpdateServer + "update-info.txt").Trim();
                                    await Task.Delay(150);
                                    print("Updating Bootstrapper", 25);
                                    // A relative path, so the folder is created under the current
                                    // working directory.
                                    if (!Directory.Exists("Updated Bootstrapper"))
                                    {
                                        Directory.CreateDirectory("Updated Bootstrapper\\");
                                    }
                                    await Task.Delay(150);
                                    print("Updating Bootstrapper", 50);

                                    wc.DownloadFile(last, "Updated Bootstrapper\\" + last.Split('/').Last());
                                }
                                catch (WebException)
                                {
                                    print("Critical Error", 100);
                                    return;
                                }
                                await Task.Delay(150);
                                print("Updating Bootstrapper", 100);
                                await Task.Delay(1500);
                                print("Cleaning", 0);
                                await Task.Delay(250);
                                print("Cleaning", 25);
                                await Task.Delay(250);
                                print("Cleaning", 50);
                                await Task.Delay(250);
                                print("Cleaning", 100);
                                await Task.Delay(600);

                                var oAnim3 = new DoubleAnimation()
                                {
                                    To = 0,
                                    From = 1,
                                    AutoReverse = false,
                                    Duration = TimeSpan.FromMilliseconds(220),
                                };

                                updates = false;
                                await Task.Delay(200);
                                info.BeginAnimation(OpacityProperty, oAnim3);
                                await Task.Delay(500);
                                status.BeginAnimation(OpacityProperty, oAnim3);
                                await Task.Delay(320);
                                Logo.BeginAnimation(OpacityProperty, oAnim3);
                                await Task.Delay(600);
                                oAnim3.Duration = TimeSpan.FromMilliseconds(700);
                                var storyboard2 = this.FindResource("animate2") as Storyboard;
                                storyboard2.Begin();
                                proto.BeginAnimation(OpacityProperty, oAnim3);
                                await Task.Delay(1900);
                                oAnim3.Duration = TimeSpan.FromMilliseconds(220);
                                Main.BeginAnimation(OpacityProperty, oAnim3);
                                await Task.Delay(500);
                                Environment.Exit(0);
                            }
                        }
                        else
                        {
                            print("Scanning Server", 100);
                            await Task.Delay(250);
                            print("Initializing Directory", 0);
                            await Task.Delay(150);
                            // Deletes any existing folder recursively so no files from an earlier
                            // run remain, then recreates it empty.
                            if (Directory.Exists("Garvibex\\"))
                            {
                                Directory.Delete("Garvibex\\", true);
                            }
                            print("Initializing Directory", 50);
                            await Task.Delay(150);
                            Directory.CreateDirectory("Garvibex\\");
                            print("Initializing Directory", 100);
                            await Task.Delay(250);
                            print("Downloading Files", 0);
                            // files counts the downloads that were started, completed counts those
                            // that finished, and failed stays set once any download errors or is
                            // cancelled.
                            int files = 0;
                            int completed = 0;
                            bool failed = false;
                            var actions = Downloadinfo.Split('\n');
                            foreach (var action in actions)
                            {
                                if (action != "")
                                {
                                    files++;
                                    // A new client is made for each entry because a WebClient runs
                                    // one operation at a time. All clients write to the same
                                    // status line, so the bar shows whichever client reported most
                                    // recently.
                                    var client = new WebClient();
                                    client.DownloadProgressChanged += (d, x) =>
                                    {
                                        print("Downloading Files", x.ProgressPercentage);
                                    };
                                    // WebClient raises these events through the UI synchronization
                                    // context. Because of that, no completion can run until this
                                    // foreach loop ends, and files already holds its final count
                                    // when the handlers compare against it.
                                    client.DownloadFileCompleted += async (d, x) =>
                                    {
                                        completed++;
                                        if (x.Error != null || x.Cancelled)
                                        {
                                            failed = true;
                                        }
                                        // Only the last completion goes on. With three entries,
                                        // the third completion sees completed == 3 and runs
                                        // extraction, whatever order the downloads finished in.
                                        if (completed == files)
                                        {
                                            if (failed)
                                            {
                                                print("Critical Error", 100);
                                                return;
                                            }
                                            print("Extracting Remaining", 0);
                                            // Each .zip in the folder is extracted into that same
                                            // folder and then deleted. ExtractToDirectory throws
                                            // if an archive entry's file already exists there.
                                            var files2 = Directory.GetFiles("Garvibex\\");
                                            foreach (var file in files2)
                                            {
                                                if (file.EndsWith(".zip"))
                                                {
                                                    print("Extracting Remaining", 25);
                                                    await Task.Delay(150);
                                                    ZipFile.ExtractToDirectory(file, "Garvibex\\");
                                                    print("Extracting Remaining", 75);
                                                    await Task.Delay(150);
                                                    File.Delete(file);
                                                    print("Extracting Remaining", 100);
                                                    await Task.Delay(150);
                                                }
                                            }
                                            print("Validating Files", 0);
                                            await Task.Delay(150);
                                            // Re-reads the list and skips .zip entries, because
                                            // those archives were deleted after extraction. Each
                                            // other entry must exist under the same last-segment
                                            // name used when it was saved.
                                            var actions2 = Downloadinfo.Split('\n');
                                            foreach (var action2 in actions2)
                                            {
                                                if (action2 != "" && !action2.EndsWith(".zip"))
                                                {
                                                    print("Validating Files", 50);
                                                    await Task.Delay(150);
                                                    if (!File.Exists("Garvibex\\" + action2.Split('/').Last()))
                                                    {
                                                        print("Critical Error", 100);
                                                        return;
                                                    }
                                                    print("Validating Files", 100);
                                                    await Task.Delay(150);
                                                }
                                                print("Validating Files", 100);
                                                await Task.Delay(150);
                                            }
                                            // Reached only when every listed non-zip file is
                                            // present; it then fades out and exits like the other
                                            // branches.
                                            print("Cleaning", 0);
                                            await Task.Delay(250);
                                            print("Cleaning", 25);
                                            await Task.Delay(250);
                                            print("Cleaning", 50);
                                            await Task.Delay(250);
                                            print("Cleaning", 100);
                                            await Task.Delay(600);

                                            var oAnim3 = new DoubleAnimation()
                                            {
                                                To = 0,
                                                From = 1,
                                                AutoReverse = false,
                                                Duration = TimeSpan.FromMilliseconds(220),
                                            };

                                            updates = false;
                                            await Task.Delay(200);
                                            info.BeginAnimation(OpacityProperty, oAnim3);
                                            await Task.Delay(500);
                                            status.BeginAnimation(OpacityProperty, oAnim3);
                                            await Task.Delay(320);
                                            Logo.BeginAnimation(OpacityProperty, oAnim3);
                                            await Task.Delay(600);
                                            oAnim3.Duration = TimeSpan.FromMilliseconds(700);
                                            var storyboard2 = this.FindResource("animate2") as Storyboard;
                                            storyboard2.Begin();
                                            proto.BeginAnimation(OpacityProperty, oAnim3);
                                            await Task.Delay(1900);
                                            oAnim3.Duration = TimeSpan.FromMilliseconds(220);
                                            Main.BeginAnimation(OpacityProperty, oAnim3);
                                            await Task.Delay(500);
                                            Environment.Exit(0);

                                        }
                                    };
                                    // The file name is everything after the last '/', including
                                    // any query string. Entries that share a final segment are
                                    // written to the same path.
                                    client.DownloadFileAsync(new Uri(action), "Garvibex\\" + action.Split('/').Last());
                                }
                            }
                        }
                    }
                }
            };
            // Maps the two downloads onto one 0–100 bar. Stage 1 fills 0–50 and stage 2 fills
            // 50–100; for example, 60% of the second download shows 50 + 30 = 80. Integer division
            // rounds down, so 99% gives 49.
            wc.DownloadProgressChanged += async (s, f) => {
                if (stage == 1)
                {
                    print("Downloading Server", f.ProgressPercentage / 2);
                }
                else
                {
                    print("Downloading Server", 50 + (f.ProgressPercentage / 2));
                }
            };
            #endregion

            // Started only after both handlers are attached, so no event from the first download
            // can be missed.
            wc.DownloadStringAsync(new Uri(Downloadinfo));
            // Shows the first caption at once. The loop then starts at i = 2, so the captions
            // cycle in the order "Empowering", "Building", then the third caption, and back.
            change("Empowering");
            await Task.Delay(3000);
            var i = 2;
            while (updates)
            {
                if (i == 1)
                {
                    change("Empowering");
                    i = 2;
                }
                else if (i == 2)
                {
                    change("Building");
                    i = 3;
                }
                else
                {
                    change("Garvibex Software");
                    i = 1;
                }
                await Task.Delay(3000);
            }
        }
        private void Main_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the user drag the window by the Main element. DragMove needs the left button
            // held down, which this event guarantees.
            DragMove();
        }
    }
}
