/*
 * Declares a ground-source contract: an on flag, a point-inside test against layers, and a
 * nearest-stone lookup within a range.
 */
using JotunnGui = Jotunn.Managers.GUIManager;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace DrareVex.HoarstoneGround {
	internal interface IGroundSource {
		bool On { get; }

		bool Inside(Vector3 point, int layers);

		bool NearestStone(Vector3 from, float within, out Vector3 stone);
	}
}
