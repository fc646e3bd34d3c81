// Stand-in for the Windows share sheet (WinRT DataTransferManager, StorageFile and CsWinRT marshalling),
// compiled into the app so that As<IDataTransferManagerInterop>() answers with the app's own interface.
// Showing the sheet raises DataRequested for the window and reports what was shared on standard output.
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;

namespace WinRT
{
    public static class MarshalInterface<T>
    {
        public static T FromAbi(nint thisPtr) => (T)Marshal.GetObjectForIUnknown(thisPtr);
    }
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage
{
    public interface IStorageItem
    {
        string Path { get; }
    }

    public sealed class StorageFile : IStorageItem
    {
        private StorageFile(string path) => Path = path;
        public string Path { get; }

        /// <summary>
        /// A missing file throws at call time here, whereas WinRT fails the returned operation,
        /// seen on await.
        /// </summary>
        public static Task<StorageFile> GetFileFromPathAsync(string path) =>
            File.Exists(path) ? Task.FromResult(new StorageFile(System.IO.Path.GetFullPath(path))) : throw new FileNotFoundException(path);
    }
}

namespace Windows.ApplicationModel.DataTransfer
{
    [ComVisible(true)]
    public sealed class DataTransferManager
    {
        private static readonly Dictionary<nint, DataTransferManager> Windows = new();

        public event TypedEventHandler<DataTransferManager, DataRequestedEventArgs>? DataRequested;

        internal static T As<T>() => (T)(object)new Interop();

        private sealed class Interop : Mustamsakati.IDataTransferManagerInterop
        {
            /// <summary>
            /// The iid argument is ignored and the manager's IUnknown comes back, whereas the real
            /// interop returns the interface iid names.
            /// </summary>
            public nint GetForWindow(nint window, ref Guid iid)
            {
                if (!Windows.TryGetValue(window, out var manager)) Windows[window] = manager = new DataTransferManager();
                return Marshal.GetIUnknownForObject(manager);
            }

            public void ShowShareUIForWindow(nint window)
            {
                if (!Windows.TryGetValue(window, out var manager)) throw new InvalidOperationException("share_window_unknown");
                var args = new DataRequestedEventArgs();
                manager.DataRequested?.Invoke(manager, args);
                args.Request.Shown();
            }
        }
    }

    public sealed class DataRequestedEventArgs
    {
        public DataRequest Request { get; } = new();
    }

    public sealed class DataRequest
    {
        private int deferrals;
        private bool raised;
        private string? failure;

        public DataPackage Data { get; } = new();
        public void FailWithDisplayText(string value) => failure = value;
        public DataRequestDeferral GetDeferral() { deferrals++; return new DataRequestDeferral(this); }

        internal void Shown() { raised = true; Report(); }

        internal void Completed() { deferrals--; Report(); }

        private void Report()
        {
            if (!raised || deferrals > 0) return;
            Console.WriteLine(failure is not null
                ? "share-sheet: failed: " + failure
                : "share-sheet: shared \"" + Data.Properties.Title + "\" (" + Data.Properties.Description + "): " + string.Join(", ", Data.Items.Select(item => item.Path)));
        }
    }

    public sealed class DataRequestDeferral
    {
        private readonly DataRequest request;
        internal DataRequestDeferral(DataRequest request) => this.request = request;
        public void Complete() => request.Completed();
    }

    public sealed class DataPackagePropertySet
    {
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
    }

    public sealed class DataPackage
    {
        public DataPackagePropertySet Properties { get; } = new();
        internal List<IStorageItem> Items { get; } = new();
        /// <summary>
        /// readOnly is ignored here; in WinRT it marks the items read-only for the receiving app.
        /// </summary>
        public void SetStorageItems(IEnumerable<IStorageItem> value, bool readOnly) => Items.AddRange(value);
    }
}
