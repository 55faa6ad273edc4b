/*
 * Contract served over IPC: plugin version, whether a database is open, entry listing, per-entry
 * data and datasource selection.
 */
using Devolutions.Ipc.Attributes;
using System;

namespace Devolutions.KeePassPlugin
{
    [GenerateProxy]
    public interface IRemoteDesktopManagerKeePassProxy
    {
        Version Version { get; }

        bool IsDatabaseOpened { get; }

        string GetItemData(string data);

		string GetItems();

		string SelectDatasource(string databaseID);
	}
}
