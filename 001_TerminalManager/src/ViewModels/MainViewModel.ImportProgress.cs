using System;
using System.Collections.Generic;
using System.ComponentModel;
using TerminalManager.Models;

namespace TerminalManager.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>Import progress, reported from the import task. Folders, credentials and clients
    /// are counted separately; <see cref="Done"/> and <see cref="Total"/> sum the three.</summary>
    public sealed record ImportProgress(
        int Folders, int FoldersTotal, int Credentials, int CredentialsTotal, int Clients, int ClientsTotal)
    {
        /// <summary>
        /// Counts completed across all three kinds, so a consumer can show one overall fraction
        /// without knowing the split.
        /// </summary>
        public int Done => Folders + Credentials + Clients;
        public int Total => FoldersTotal + CredentialsTotal + ClientsTotal;
    }

    /// <summary>Count of rows written so far, shared with the import task.</summary>
    private sealed class WrittenRows
    {
        /// <summary>
        /// A plain field rather than a property, so it can be passed by reference or updated with
        /// Interlocked from the import task.
        /// </summary>
        public int Count;
    }

    /// <summary>The credential tree's folder index, keyed by each credential's group.</summary>
    private sealed class CredentialTreeContext(List<Credential> source, HashSet<string> folderPaths,
        List<string> order, Func<string, bool> viewOnly)
        : FolderTreeIndex<Credential>(source, static c => c.Group, folderPaths, order, viewOnly);
}
