/*
 * Exports the form's current view to a file at the required path in PDF, MHT or XPS format and
 * returns that path as the command result. Execute reads the parameters, turns the format text
 * into an ExportFormat through GetFormat, and then runs the export on the form host's current view
 * inside Commands.TryAction. WaitForRenderInner and WaitForCondition poll the file system until
 * the exported file exists or a number of seconds has passed, and they raise an error on timeout.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Office.InfoPath;
using Norrevik.Tools.RulesLibrary.Plugins;

namespace Norrevik.Tools.RulesLibrary
{
    internal class ExportView : CommandStarter
    {
        private const string PARAM_WAIT = "wait";
        private const string PARAM_WAIT_DURATION = "waitduration";
        private const int MaxWait = 600;

        protected override IEnumerable<QRulesParameter> RequiredParameters
        {
            get
            {
                return new QRulesParameterSet { { PARAM_PATH, "Location to save the file." } };
            }
        }

        protected override IEnumerable<QRulesParameter> OptionalParameters
        {
            get
            {
                return new QRulesParameterSet { { PARAM_FORMAT, "File format. Available options are: pdf, mht, xps. Default is pdf." } };
            }
        }

        protected override ICommandResult Execute()
        {
            var path = Commands.GetParamValue(PARAM_PATH, null);
            // The format defaults to "pdf"; an unknown value makes GetFormat throw before any
            // export is attempted.
            var formatStr = Commands.GetParamValue(PARAM_FORMAT, "pdf");
            var format = GetFormat(formatStr);

            const bool doWait = false;
            var waitDuration = 5d;
            // Caps the wait at MaxWait seconds: a value of 900 would become 600, while the 5 set
            // here is left unchanged.
            waitDuration = (waitDuration > MaxWait) ? MaxWait : waitDuration;

            PerformExportView(path, format);
            if (doWait)
            {
                WaitForRender(path, waitDuration);
            }
            // The result is the path exactly as it was passed in, not a resolved full path.
            return new CommandResult { Success = SuccessValue.True, Result = path};
        }

        private void PerformExportView(string path, ExportFormat format)
        {
            Commands.TryAction(() => PerformExportViewInner(path, format), string.Format("An error occurred exporting the current view to '{0}'.", path));
        }

        private static void PerformExportViewInner(string path, ExportFormat format)
        {
            Commands.FormHost.CurrentView.Export(path, format);
        }

        private void WaitForRender(string path, double waitDuration)
        {
            Commands.TryAction(() => WaitForRenderInner(path, waitDuration), "An error occurred waiting for the view to export.");
        }

        private void WaitForRenderInner(string path, double waitDuration)
        {
            var success = WaitForCondition(() => System.IO.File.Exists(path), waitDuration);
            if (success == false)
            {
                var msg = string.Format("The file did not export to '{0}' before the indicated {1} second wait time.", path, waitDuration);
                throw new RulesLibraryException(msg);
            }
        }

        private bool WaitForCondition(Func<bool> condition, double waitDuration, int millisecondsTimeout = 200)
        {
            // The condition is tested once before the clock starts, so a file that is already
            // present gives true with no sleep.
            var immediateResult = condition();

            var start = DateTime.Now;
            var result = immediateResult;
            // Polls every millisecondsTimeout ms until the condition holds or waitDuration seconds
            // pass; with 5 seconds and 200 ms, about 25 checks follow the first. The last check's
            // result is returned, so false means the time ran out.
            while (result == false && (DateTime.Now - start).TotalSeconds < waitDuration)
            {
                Thread.Sleep(millisecondsTimeout);
                result = condition();
            }

            return result;
        }

        private ExportFormat GetFormat(string formatStr)
        {
            // Matching ignores case through ToLowerInvariant, so "PDF" and "Xps" are both
            // accepted, and the error quotes the value as it was given.
            switch (formatStr.ToLowerInvariant())
            {
                case "pdf":
                    return ExportFormat.Pdf;
                case "mht":
                    return ExportFormat.Mht;
                case "xps":
                    return ExportFormat.Xps;
                default:
                    var msg = string.Format("Invalid export format: '{0}'. Allowable values are pdf, mht, and xps.", formatStr);
                    throw new RulesLibraryException(msg);
            }
        }
    }
}
