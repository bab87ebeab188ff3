/*
 * Cycle returns the day cycle a remote server publishes through the chest pack and keeps the last
 * one read. It drops that cycle when there is no world or this game is the server, when the
 * connection or server id changes, and once the server has answered without the module.
 */
using DrareVex.Chests;
using DrareVex.DayCycle;
using UnityEngine;

namespace WorldSettings {
	/// The day the server says it sets, read through the chest pack's link to the server.
	internal static class FromServer {
		private static object connection;
		private static long server;
		private static Cycle last;

		internal static Cycle Cycle() {
			ZNet world = ZNet.instance;
			if (world == null || world.IsServer()) {
				connection = null;
				server = 0L;
				last = null;
				return null;
			}
			object now = ServerPack.Connection();
			long serverId = ServerPack.ServerId();
			if (now != connection || serverId != server) {
				connection = now;
				server = serverId;
				last = null;
			}
			if (ServerPack.Runs(Module.ServerModule)) last = DrareVex.DayCycle.Cycle.Read((string key) => ServerPack.Value(Module.ServerModule, key));
			else if (ServerPack.Answered) last = null;
			return last;
		}
	}
}
