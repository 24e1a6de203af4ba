/*
 * Event data for one document edit: the content id, the edit type, and optional factories for XFDF
 * and bookmark exporters. The factories are stored rather than called, so an exporter exists only
 * once a handler asks for one. A missing factory yields null.
 */
using System;

namespace Eureka.Services
{
    public class DocumentEditedEventArgs : EventArgs
    {
        private readonly Func<XfdfExporter> _createXfdfExporter;
        private readonly Func<BookmarkExporter> _createBookmarkExporter;
        
        public DocumentEditedEventArgs(
            Guid contentId,
            DocumentEditType editType,
            Func<XfdfExporter> createXfdfExporter = null,
            Func<BookmarkExporter> createBookmarkExporter = null)
        {
            ContentId = contentId;
            EditType = editType;
            _createXfdfExporter = createXfdfExporter;
            _createBookmarkExporter = createBookmarkExporter;
        }

        public Guid ContentId { get; private set; }
        public DocumentEditType EditType { get; private set; }
        
        // Exporters are factories because (1) avoid allocating unnecessary native Convert objects and (2) Enable disposal on the receiving side of the file.
        public XfdfExporter? CreateXfdfExporter() => _createXfdfExporter?.Invoke();
        /// <summary>
        /// Each call invokes the factory again, so a handler that calls twice receives two separate
        /// exporters.
        /// </summary>
        public BookmarkExporter? CreateBookmarkExporter() => _createBookmarkExporter?.Invoke();
    }
}
