namespace Ixtelin.BigData
{
    using System;

    /// <summary>
    /// This event is sent when the BigDataManager attempts to push a file.
    /// </summary>
    public class BigDataPushStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BigDataPushStatusEventArgs" /> class.
        /// </summary>
        /// <param name="status">The status of the file push.</param>
        /// <param name="filePath">The file path.</param>
        public BigDataPushStatusEventArgs(BigDataPushStatus status, string filePath)
        {
            // After a successful push, the file at FilePath has already been deleted.
            this.Status = status;
            this.FilePath = filePath;
        }

        /// <summary>
        /// Gets or sets the file path.
        /// </summary>
        /// <value>
        /// The file path.
        /// </value>
        public string FilePath { get; set; }

        /// <summary>
        /// Gets or sets the status of the file push.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public BigDataPushStatus Status { get; set; }
    }
}
