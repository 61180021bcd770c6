/*
 * Builds a document timeline group, telling websites apart from files.
 */
using System;
using System.IO;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using Oblatix.ManicTime.Shared.DocumentTracking;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.TimelineFactories
{
    public class DocumentGroupValueProvider
    {
        public TimelineGroup GetGroup(string documentPath)
        {
            // Only absolute http or https addresses count as websites; other schemes are treated
            // as files.
            var isWebSite = Uri.TryCreate(documentPath, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            // A website is named by its host. Any other path is named by its file name, so a path
            // ending in report.docx gives "report.docx". The key keeps the full path unchanged.
            return new TimelineGroup
            {
                TimelineType = ChangeLogSchemas.Document.Type.Name,
                Key = documentPath,
                Name = isWebSite ? uri.Host : Path.GetFileName(documentPath),
                GroupType = isWebSite ? DocumentTypes.WebSite : DocumentTypes.File,
                FullPath = documentPath
            };
        }
    }
}
