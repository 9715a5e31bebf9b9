/*
 * Logs in to a web portal with a Puppeteer-driven browser and saves settlement PDFs and
 * supply-overview PDFs into a configured folder. DownloadBulkTankData is the entry point: it finds
 * a browser, reads settings, launches the browser and logs in, falling back to one of two other
 * login sites when the portal's error text names them. It then calls DownloadMgaPdf once or twice
 * and DownloadMilkSupplyPdf once. The outcome is kept in _resultMsg as "code;text" for
 * DownloadResult to read after the run, and progress goes to the console and an optional status
 * file.
 */
using Microsoft.Extensions.Configuration;
using PuppeteerSharp;
using PuppeteerSharp.Input;
using PuppeteerSharp.Media;
using System.Runtime.InteropServices;
using mga_downloader.Enums;

namespace mga_downloader
{
    public class PdfDownloader
    {
        readonly MgaLogger _logger;
        readonly IConfiguration _config;
        /// <summary>
        /// Starts as a generic failure with code -1, so a run that never reaches the success
        /// assignment in DownloadMgaPdf reports failure. The values used are -1 and -2 for failure
        /// and 1 for success, always followed by a semicolon and a message.
        /// </summary>
        private string _resultMsg = "-1;Er is een fout opgtreden tijdens het downloaden van de melkgeldafrekening.";

        public PdfDownloader(MgaLogger logger, IConfiguration config)
        {
            _logger = logger;
            _config = config;
        }

        /// <summary>
        /// Runs the whole session and never throws once the browser is up, because failures are
        /// logged and turned into _resultMsg. Callers read the outcome through DownloadResult
        /// afterwards.
        /// </summary>
        public async Task DownloadBulkTankData()
        {
            // Off Windows the path stays empty, so the method always stops below with the
            // no-browser message. This guard also matches the SupportedOSPlatform attribute on
            // GetBrowserPath.
            string browserPath = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? GetBrowserPath() : "";

            if (string.IsNullOrEmpty(browserPath))
            {
                _resultMsg = "-1;Geen geschikte browser gevondne. Installeer Google Chrome of Microsoft Edge.";
                _logger.Write(_resultMsg);
                return;
            }

            var downloadPath = _config["pdfOutputFolder"];

            // The folder must be non-blank, but username and password below are only checked for
            // null, so an empty string passes through to the login form.
            ArgumentException.ThrowIfNullOrWhiteSpace(downloadPath, nameof(downloadPath));

            _logger.Write($"pdfOutputFolder = {downloadPath}");

            var username = _config["znetUsername"];
            ArgumentNullException.ThrowIfNull(username, nameof(username));

            // The key is read under exactly this spelling, so the setting must use the same name.
            var password = _config["znetPassord"];
            ArgumentNullException.ThrowIfNull(password, nameof(password));

            var headless = true;

            // Only the exact string "False" turns headless off. "false" or "0" keep the browser
            // hidden.
            if (!string.IsNullOrEmpty(_config["headless"]))
            {
                if (_config["headless"] == "False")
                {
                    headless = false;
                }
            }

            if (!Directory.Exists(downloadPath))
            {
                _logger.Write($"Create folder {downloadPath}");
                Directory.CreateDirectory(downloadPath);
            }

            _logger.Write("Set browser options");
            LaunchOptions options = new()
            {
                Headless = headless,
                ExecutablePath = browserPath,
                Args = ["--window-size=1920x1080"],
            };

            _logger.Write("Launch browser");
            IBrowser browser;

            // Launch gets two attempts 2 seconds apart. If the second also fails, the result
            // becomes -2 and the method returns before any page exists.
            try
            {
                browser = await Puppeteer.LaunchAsync(options);
            }
            catch (Exception ex)
            {
                _logger.Write(ex.Message ?? "");

                _logger.Write("Trying again...");
                await Task.Delay(2000);
                try
                {
                    browser = await Puppeteer.LaunchAsync(options);
                }
                catch (Exception ex2)
                {
                    _logger.Write(ex2.Message ?? "");
                    _resultMsg = "-2;Browser kan niet gestart worden.";
                    return;
                }
            }

            // Disposing the browser here follows the explicit close in the finally block, so the
            // process is also released if CloseAsync hangs past its timeout.
            using (browser)
            {

                var page = await browser.NewPageAsync();
                _logger.Write("Browser launched");
                WriteStatusMessage("Verbinden met server");
                // Only the LoggingIn value changes behaviour, in the catch block. It lets an
                // exception during login be reported as a credentials error rather than the
                // generic message.
                var currentState = DownloadState.StartUp;

                try
                {
                    // Waits without their own timeout give up after 10 seconds and throw, which
                    // ends up in the catch block below.
                    page.DefaultTimeout = 10000;

                    _logger.Write("Set DownloadBehavior");

                    // Sends a DevTools protocol command so that clicked downloads are saved into
                    // downloadPath without a prompt. It must run before any download link is
                    // clicked.
                    await page.Client.SendAsync("Page.setDownloadBehavior", new
                    {
                        behavior = "allow",
                        downloadPath = downloadPath
                    });

                    currentState = DownloadState.LoggingIn;

                    await DoLoginZnet(page, username, password);

                    string errorText = string.Empty;

                    // Waits up to 3 seconds for an error element. If none appears, the timeout
                    // exception is swallowed, errorText stays empty and the login counts as
                    // successful.
                    try
                    {
                        await page.WaitForSelectorAsync(".error", new WaitForSelectorOptions { Timeout = 3000 });
                        errorText = await page.EvaluateExpressionAsync<string>("document.querySelector('.error').innerText");
                    }
                    catch { }

                    if (!string.IsNullOrEmpty(errorText))
                    {
                        _logger.Write("Login error: " + errorText);

                        // The portal's error text can name another site. In that case the same
                        // credentials are tried there, and any other error ends the run with a
                        // credentials message.
                        if (errorText.ToLower().Contains("www.hollandgoatmilk.nl"))
                        {
                            await DoLoginHGM(page, username, password);
                        }
                        else if (errorText.ToLower().Contains("www.rouveen-kaasspecialiteiten.nl"))
                        {
                            // This login may leave the portal open in a different tab, so page is
                            // replaced with the tab it returns, and every later step and the final
                            // close use that tab.
                            page = await DoLoginRouveen(page, browser, username, password);
                        }
                        else
                        {
                            _resultMsg = "-1;Fout tijdens inloggen. Controleer uw inlogcodes.";
                            // Returning here and at the menu check below still runs the finally
                            // block, so the browser is always closed.
                            return;
                        }
                    }

                    _logger.Write("Website menu");
                    await page.WaitForSelectorAsync("#menucontainer");
                    currentState = DownloadState.LoggedIn;

                    _logger.Write("Doorlopen menu");
                    var menuItems = await page.QuerySelectorAllAsync("#menucontainer a");

                    bool menuItemFound = false;

                    foreach (var item in menuItems)
                    {
                        // The match is exact on textContent, so surrounding whitespace or a
                        // different casing means the item is not found.
                        var text = await page.EvaluateFunctionAsync<string>("el => el.textContent", item);
                        if (text == "Documenten")
                        {
                            await item.ClickAsync();
                            menuItemFound = true;
                            await Task.Delay(2000);
                            break;
                        }
                    }

                    if (!menuItemFound)
                    {
                        _resultMsg = "-1;Melkgeldafrekening niet gevonden.";
                        return;
                    }

                    WriteStatusMessage("Ophalen MGA");

                    _logger.Write("Zoek table object");
                    await page.WaitForSelectorAsync("table");
                    // The fixed pause gives the table content time to load after the table element
                    // appears.
                    await Task.Delay(4000);

                    var previousYear = false;
                    var maxMgaInCurrentYear = 3;
         
                    var multipleTanks = false;
                    var numberOfDownload = 0;

                    var totalMGA = 0;

                    (multipleTanks, numberOfDownload, totalMGA) = await DownloadMgaPdf(page, downloadPath, maxMgaInCurrentYear, previousYear,
                                                                                     multipleTanks, totalMGA);

                    // From January to April, settlements from the previous year are also fetched
                    // to make up the count of 3. For example, if 1 file was fetched in March, the
                    // second call asks for at most 2. numberOfDownload is the count from the last
                    // tank the first call visited, and the second call's return value is not used.
                    if (DateTime.Now.Month <= 4 && numberOfDownload < maxMgaInCurrentYear)
                    {
                        await DownloadMgaPdf(page, downloadPath, maxMgaInCurrentYear - numberOfDownload, true,
                                            multipleTanks, totalMGA);
                    }

                    await DownloadMilkSupplyPdf(page, downloadPath, multipleTanks);

                }
                catch (Exception ex)
                {
                    // The result stays at its last value for errors after login, so an exception
                    // after a successful download still reports success.
                    if (currentState == DownloadState.LoggingIn)
                    {
                        _resultMsg = "-1;Fout tijdens inloggen. Controleer uw inlogcodes.";
                    }
                    _logger.Write("DownloadMgaPdf: " + ex.Message);
                }
                finally
                {
                    _logger.Write("Close page: " + page.Url);
                    await page.CloseAsync();

                    // Closes any pages still open, such as tabs opened by a login site or the
                    // original tab left behind when page was replaced.
                    var pages = await browser.PagesAsync();
                    for (int i = 0; i < pages.Length; i++)
                    {
                        _logger.Write("Close page: " + pages[i].Url);
                        await pages[i].CloseAsync();
                    }

                    _logger.Write("Close browser");
                    // Waits for the browser to close for at most 10 seconds, so a hanging close
                    // cannot block the program. Disposal by the using block follows.
                    await Task.WhenAny(
                          browser.CloseAsync(),
                          Task.Delay(10000) // hard timeout
                          );

                    _logger.Write("Done");
                    // Written even when the run failed, so the status file always ends with this
                    // message.
                    WriteStatusMessage("Voltooid");
                }
            }
        }

        private async Task DoLoginZnet(IPage page, string username, string password)
        {
            _logger.Write("Open website z-net");
            await page.GoToAsync("https://www.z-net.nl/login/asklogin.do");

            _logger.Write("Start login");
            // Typing into the fields needs the form to be present, so the method waits for it
            // first. The caller then detects failure by looking for an error element.
            await page.WaitForSelectorAsync("input[name='username']");
            await page.TypeAsync("input[name='username']", username);
            await page.TypeAsync("input[name='password']", password);
            await page.Keyboard.PressAsync("Enter");
        }

        private async Task DoLoginHGM(IPage page, string username, string password)
        {
            _logger.Write("Open website HGM");
            await page.GoToAsync("https://www.hollandgoatmilk.nl/inloggen/");

            _logger.Write("Start login");
            await page.WaitForSelectorAsync("input[name='username']");
            await page.TypeAsync("input[name='username']", username);
            await page.TypeAsync("input[name='password']", password);
            await page.Keyboard.PressAsync("Enter");

            // After logging in on this site, a link to the portal is clicked. The fixed 4-second
            // pause lets the portal load before the caller waits for its menu.
            await page.WaitForSelectorAsync("input[name='znet_link']");
            await page.ClickAsync("#znet_link");

            await Task.Delay(4000);
        }

        /// <summary>
        /// Returns the tab the portal ended up in, or the original page if no tab's URL contains
        /// the portal's name.
        /// </summary>
        private async Task<IPage> DoLoginRouveen(IPage page, IBrowser browser, string username, string password)
        {
            _logger.Write("Open website Rouveen");
            await page.GoToAsync("https://www.rouveen-kaasspecialiteiten.nl/login/");

            _logger.Write("Start login");
            await page.WaitForSelectorAsync("input[name='log']");
            await page.TypeAsync("input[name='log']", username);
            await page.TypeAsync("input[name='pwd']", password);

            await page.Keyboard.PressAsync("Enter");

            // The Enter press is followed by a long pause and then by submitting loginForm through
            // script, so the form is also sent if the key press did not submit it.
            await Task.Delay(7000);
            await page.EvaluateExpressionAsync("document.forms['loginForm'].submit();");
            await Task.Delay(2000);

            var pages = await browser.PagesAsync();
            for (int i = 0; i < pages.Length; i++)
            {
                if (pages[i].Url.Contains("z-net"))
                {
                    return pages[i];
                }
            }
            return page;
        }

        /// <summary>
        /// Clicks up to maxMgaPerTank download links on each tank's view and follows the next link
        /// across tanks. It makes at most 5 passes. It returns whether more than one tank was seen,
        /// the link count of the final pass, and the running totalMGA, which numbers the status
        /// messages across both calls.
        /// </summary>
        private async Task<(bool, int, int)> DownloadMgaPdf(IPage page, string downloadPath, int maxMgaPerTank, bool previousYear,
                                                            bool multipleTanks, int totalMGA)
        {
            var numberOfMonths = 0;

            try
            {
                _logger.Write($"DownloadMgaPdf: PreviousYear = {previousYear}, MaxMgaPerTank: {maxMgaPerTank}");

                // For the previous-year pass, the view is first reset to the first tank if there
                // are several. Then the browse('10') link is clicked, and if it is absent the
                // method returns with a count of 0.
                if (previousYear)
                {
                    if (multipleTanks)
                    {
                        var firstTankLinks = await page.QuerySelectorAllAsync("xpath///a[@href=\"javascript:browse('02')\"]");
                        if (firstTankLinks.Length > 0)
                        {
                            _logger.Write("Select first tank again");
                            await firstTankLinks[0].ClickAsync();
                            await Task.Delay(4000);
                        }
                    }

                    var dropDownLink = await page.QuerySelectorAllAsync("xpath///a[@href=\"javascript:browse('10')\"]");

                    if (dropDownLink.Length > 0)
                    {
                        await dropDownLink[0].ClickAsync();
                        await Task.Delay(4000);
                    }
                    else
                    {
                        return (multipleTanks, numberOfMonths, totalMGA);
                    }
                }

                int counter = 0;
                while (true)
                {
                    counter += 1;
                    // Caps the loop at 5 passes, so a sixth tank is never visited even if a next
                    // link is still there.
                    if (counter > 5)
                    {
                        break;
                    }

                    var documentLink = await page.QuerySelectorAllAsync("xpath///a[@onclick='return disableDoubleClick()']");
                    // For example, with 12 links on the page and maxMgaPerTank 3, only the first 3
                    // links are clicked.
                    numberOfMonths = Math.Min(maxMgaPerTank, documentLink.Length);

                    if (numberOfMonths > 0)
                    {
                        // This first snapshot holds all files, as the later snapshots do, so a
                        // file already in the folder never counts as new.
                        var currentFiles = Directory.GetFiles(downloadPath);

                        for (int i = 0; i < numberOfMonths; i++)
                        {
                            WriteStatusMessage($"Ophalen MGA ({++totalMGA})");
                            _logger.Write($"Klik download link {i + 1}");
                            var options = new ClickOptions { Delay = 300 };

                            await documentLink[i].ClickAsync(options).ConfigureAwait(false);
                            // The fixed 4-second wait is all that separates the click from the
                            // folder scan. A file that is still a .crdownload at that point is
                            // skipped and not renamed.
                            await Task.Delay(4000);

                            var files = Directory.GetFiles(downloadPath);

                            foreach (var file in files)
                            {
                                // Any file present now but absent from the snapshot taken before
                                // the click is treated as the new download and renamed with a
                                // numeric suffix. The suffix starts at 1 and rises until no file
                                // of that name exists, so "report.pdf" becomes "report_1.pdf", or
                                // "report_2.pdf" if "_1" is taken. The next save from the portal
                                // under the same name then cannot overwrite it. A download still in
                                // progress (.crdownload) is left alone, as the browser still writes
                                // it and renames it itself when done.
                                if (currentFiles != null && !currentFiles.Contains(file) && Path.GetExtension(file) != ".crdownload")
                                {
                                    string dlName = string.Empty;
                                    int dlNumber = 1;

                                    do
                                    {
                                        dlName = Path.Combine(Path.GetDirectoryName(file) ?? "",
                                            $"{Path.GetFileNameWithoutExtension(file)}_{dlNumber}{Path.GetExtension(file)}");
                                        dlNumber += 1;
                                    }
                                    while (File.Exists(dlName));

                                    File.Move(file, dlName);
                                }
                            }

                            // Taking the snapshot again after the renames keeps the renamed files
                            // from counting as new after the next click.
                            currentFiles = Directory.GetFiles(downloadPath);
                            await Task.Delay(1000);
                        }

                        // The result becomes success after a pass that clicked at least one link.
                        // A pass without links keeps the result of earlier passes.
                        _resultMsg = "1;De melkgeldafrekening is gedownload.";
                        _logger.Write(_resultMsg);
                    }

                    var nextLink = await page.QuerySelectorAllAsync("xpath///a[@href=\"javascript:browse('04')\"]");
                    if (nextLink.Length == 0)
                    {
                        break;
                    }

                    // Finding a next link is the only thing that sets multipleTanks. Later, both
                    // the previous-year pass and DownloadMilkSupplyPdf use it to jump back to the
                    // first tank.
                    multipleTanks = true;

                    await nextLink[0].ClickAsync();
                    await Task.Delay(4000);
                }
            }
            catch (Exception ex)
            {
                // An error ends the remaining passes but is not rethrown, so the caller goes on to
                // the supply download with the values reached so far.
                _logger.Write("DownloadMgaPdf: " + ex.Message);
            }
            return (multipleTanks, numberOfMonths, totalMGA);
        }

        /// <summary>
        /// Renders the supply overview of each tank to a PDF through the browser's print output
        /// rather than downloading a file. It follows the same next link as DownloadMgaPdf, for at
        /// most 5 tanks, and writes "Leveringen 1.pdf", "Leveringen 2.pdf" and so on.
        /// </summary>
        private async Task DownloadMilkSupplyPdf(IPage page, string downloadPath, bool multipleTanks)
        {
            try
            {
                _logger.Write("");
                _logger.Write("DownloadMilkSupplyPdf");

                await Task.Delay(2000);
                // Print media emulation makes the page use its print styles, both in the PDF and
                // in the size measured below.
                await page.EmulateMediaTypeAsync(MediaType.Print);

                await page.SetViewportAsync(new ViewPortOptions
                {
                    Width = 1200,
                    Height = 800
                });

                _logger.Write("Doorlopen menu voor leveringen");
                var menuItems = await page.QuerySelectorAllAsync("#menucontainer a");

                bool menuItemFound = false;

                foreach (var item in menuItems)
                {
                    var text = await page.EvaluateFunctionAsync<string>("el => el.textContent", item);

                    // Either menu label is accepted. The first match is clicked and the search
                    // stops.
                    if (text is "Leveranties" or "Leveringen")
                    {
                        await item.ClickAsync();
                        menuItemFound = true;
                        break;
                    }
                }

                if (!menuItemFound)
                {
                    _logger.Write("Menu optie 'Leveranties' of 'Leveringen' niet gevonden.");
                    return;
                }

                // Clicking this input is the step before the first capture. It throws if the input
                // does not appear within the default timeout.
                var monthElement = await page.WaitForSelectorAsync("input[name='numOfMonths']");
                await monthElement.ClickAsync();

                int counter = 0;
                while (true)
                {
                    counter += 1;

                    if (counter > 5)
                    {
                        break;
                    }

                    WriteStatusMessage($"Ophalen leveringen ({counter})");
                    await Task.Delay(4000);

                    // Only the first pass jumps back to the first tank, because the MGA passes may
                    // have left the view on a later one.
                    if (counter == 1 && multipleTanks)
                    {
                        var firstTankLinks = await page.QuerySelectorAllAsync("xpath///a[@href=\"javascript:browse('02')\"]");
                        if (firstTankLinks.Length > 0)
                        {
                            await firstTankLinks[0].ClickAsync();
                            await Task.Delay(4000);
                        }
                    }

                    // Fonts have to be loaded before the page is measured, because late-loading
                    // fonts can change the scroll size.
                    await page.EvaluateExpressionHandleAsync("document.fonts.ready");

                    // The script's result is read through GetProperty and GetInt32. For example,
                    // content 1200 wide and 3400 high gives a viewport and PDF page of 1200 by
                    // 3400, so the whole table lands on a single page.
                    var contentSize = await page.EvaluateFunctionAsync<dynamic>("() => { return { width: document.documentElement.scrollWidth, height: document.documentElement.scrollHeight }; }");

                    await page.SetViewportAsync(new ViewPortOptions
                    {
                        Width = contentSize.GetProperty("width").GetInt32(),
                        Height = contentSize.GetProperty("height").GetInt32()
                    });

                    var pdfOptions = new PdfOptions
                    {
                        PrintBackground = true,
                        Width = contentSize.GetProperty("width").GetInt32(),
                        Height = contentSize.GetProperty("height").GetInt32()
                    };

                    var bytes = await page.PdfDataAsync(pdfOptions);

                    _logger.Write($"Save Leveranties {counter}");
                    var filePath = Path.Combine(downloadPath, $"Leveringen {counter}.pdf");
                    // FileMode.Create replaces a file of the same name from an earlier run, unlike
                    // the settlement downloads, which are renamed with a suffix.
                    using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }

                    _logger.Write("Check for 'next' button");
                    var nextLink = await page.QuerySelectorAllAsync("xpath///a[@href=\"javascript:browse('04')\"]");

                    if (nextLink.Length == 0)
                    {
                        _logger.Write("No 'next' button found");
                        break;
                    }

                    _logger.Write("Click 'next' button");
                    // There is no pause after this click. The next pass waits 4 seconds before
                    // capturing.
                    await nextLink[0].ClickAsync();
                }
                _logger.Write("Download leveringen completed");
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so they do not change _resultMsg.
                Console.WriteLine("Fout tijdens ophalen leveringen.");
                _logger.Write("DownloadMilkSupplyPdf: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks up the default value of the App Paths registry keys under HKLM, first for
        /// chrome.exe and then for msedge.exe. A path is returned only if it exists on disk, and an
        /// empty string means no browser was found.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private string GetBrowserPath()
        {
            try
            {
                string chromeSubkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe";
                using (Microsoft.Win32.RegistryKey? chromeKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(chromeSubkey))
                {
                    string? chromePath = chromeKey?.GetValue("") as string;
                    if (!string.IsNullOrWhiteSpace(chromePath) && File.Exists(chromePath))
                    {
                        _logger.Write("Google Chrome browser gevonden.");
                        return chromePath;
                    }
                }

                string edgeSubkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe";
                using (Microsoft.Win32.RegistryKey? edgeKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(edgeSubkey))
                {
                    string? edgePath = edgeKey?.GetValue("") as string;
                    if (!string.IsNullOrWhiteSpace(edgePath) && File.Exists(edgePath))
                    {
                        _logger.Write("Windows Edge browser gevonden.");
                        return edgePath;
                    }
                }

            }
            catch (Exception ex)
            {
                // A registry error such as denied access is logged and treated as no browser
                // found, and the caller then sets the no-browser result.
                _logger.Write(ex.Message);
                return "";
            }

            return "";
        }

        /// <summary>
        /// Gives the "code;text" outcome of the last DownloadBulkTankData run. It is meaningful
        /// only after that call has finished.
        /// </summary>
        public string DownloadResult()
        {
            return _resultMsg;
        }

        /// <summary>
        /// Prints the message to the console and, when statusMessageFilename is configured,
        /// replaces that file's contents with it. The file therefore holds only the most recent
        /// status. Any file error is ignored, so reporting status never stops a download.
        /// </summary>
        private void WriteStatusMessage(string msg)
        {
            Console.WriteLine(msg);

            var outputFilename = _config["statusMessageFilename"];

            if (outputFilename == null)
            {
                return;
            }

            try
            {
                if (File.Exists(outputFilename))
                {
                    File.Delete(outputFilename);
                }

                using (FileStream fs = File.Create(outputFilename))
                {
                    using (TextWriter writer = new StreamWriter(fs))
                    {
                        writer.WriteLine(msg);
                    }
                }
            }
            catch { }
        }
    }
}
