/*
 * Holds one JSON message sent by a browser over the socket, describing the active tab or document
 * of a process. Every field is nullable, so keys missing from the JSON stay null, and the lookup
 * code reads each null in its own way. The object is also mutated after it is cached.
 */
namespace Plugins.Socket
{
    public class BrowserMessage
    {
        private string _processName;
        /// <summary>
        /// When this is null, the message is cached by lowercased process name instead of by id.
        /// </summary>
        private int? _processId;
        private string _title;
        /// <summary>
        /// A null value is reported as not private by the status check.
        /// </summary>
        private bool? _isPrivate;
        private string _url;
        /// <summary>
        /// A null value marks a plain website, and the lookup then fills DocumentType and Document
        /// from Url in place.
        /// </summary>
        private string _documentType;
        private string _document;
        private string _documentName;
        private string _documentGroup;

        public string ProcessName
        {
            get => _processName;
            set => _processName = value;
        }

        public int? ProcessId
        {
            get => _processId;
            set => _processId = value;
        }

        public string Title
        {
            get => _title;
            set => _title = value;
        }

        public bool? IsPrivate
        {
            get => _isPrivate;
            set => _isPrivate = value;
        }

        public string Url
        {
            get => _url;
            set => _url = value;
        }

        public string DocumentType
        {
            get => _documentType;
            set => _documentType = value;
        }

        public string Document
        {
            get => _document;
            set => _document = value;
        }

        public string DocumentName
        {
            get => _documentName;
            set => _documentName = value;
        }

        public string DocumentGroup
        {
            get => _documentGroup;
            set => _documentGroup = value;
        }
    }
}
