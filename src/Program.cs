/*
 * Runs one download: settings come from mga-downloader.json beside the executable, optionally
 * overlaid by appsettings.Development.json, then the bulk tank data is fetched and its result is
 * printed and saved to the result message file. A download failure is logged, and a fixed result
 * line starting with -1 is saved instead. Errors before the logger exists, such as a missing
 * settings file, only reach the console.
 */
using mga_downloader;
using Microsoft.Extensions.Configuration;

internal class Program
{
    private static async Task Main(string[] args)
    {
        try
        {
            var config = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory!, "mga-downloader.json"))
                .AddJsonFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory!, "appsettings.Development.json"), optional: true)
                .Build();

            // Creating the logger empties any earlier log, so each run starts with a fresh log
            // file.
            var logger = new MgaLogger(config["logFolder"]!);

            try
            {
                var mgaDownloader = new PdfDownloader(logger, config);

                await mgaDownloader.DownloadBulkTankData();

                Console.WriteLine("");
                Console.WriteLine($"  {mgaDownloader.DownloadResult()}");
                Console.WriteLine("");

                MessageWriter.Write(config["resultMessageFilename"]!, mgaDownloader.DownloadResult());
            }
            catch (Exception downloadEx)
            {
                logger.Write(downloadEx.Message);
                Console.WriteLine("MGA download is niet gelukt.");
                Console.WriteLine("");

                MessageWriter.Write(config["resultMessageFilename"]!, "-1;Er is een fout opgetreden bij het downloaden van de melkgeldafrekening."); 
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }
}
