/*
 * Holds one asset database per kind of asset in a singleton settings asset and adds up how many
 * assets are still loading across all of them. NumberOfAssetsLoading sums the count of every
 * database, the separate OtherAssetsLoading counter and the pose database of each character.
 * AreAssetsLoading is true while that sum is above zero. ReloadDatabases asks each database to
 * reload in turn.
 */
using System;
using UnityEngine;
using MileRel.SingletonScriptableObject;

namespace MileRel.Pelbelia.ScriptableObjects
{
	[CreateAssetMenu(fileName = "AssetManager", menuName = "Settings/AssetManager", order = 3)]
	public class AssetManager : SingletonScriptableObject<AssetManager>
	{
		public CharacterDatabase	Characters  = new CharacterDatabase();
		public DateDatabase			Dates		= new DateDatabase();
        public TextAssetDatabase	YarnScripts = new TextAssetDatabase();
		public MusicCueDatabase		MusicCues	= new MusicCueDatabase();
		public SoundCueDatabase     SoundCues   = new SoundCueDatabase();
        public InventoryObjectDatabase InventoryObjects = new InventoryObjectDatabase();
        public RoomDatabase         Rooms       = new RoomDatabase();
		public ShopDatabase         Shops       = new ShopDatabase();

		/// <summary>
		/// Backs OtherAssetsLoading and counts loads that no database tracks. In this class it is
		/// only written through that property, which keeps it at zero or above.
		/// </summary>
		private static int        otherAssetsLoading;

		public static bool AreAssetsLoading => NumberOfAssetsLoading > 0;
		public static int  NumberOfAssetsLoading {
			get {
				var numCharacterPoses = 0;

				// Poses live in a PoseDatabase on each character, not on this asset, so they are
				// summed separately here.
				foreach (var character in CharacterSettings.AllCharacters) {
					numCharacterPoses += character.PoseDatabase.NumberOfAssetsLoading;
				}

				return
					Instance.Characters.NumberOfAssetsLoading +
					Instance.Dates.NumberOfAssetsLoading +
					Instance.YarnScripts.NumberOfAssetsLoading +
					Instance.MusicCues.NumberOfAssetsLoading +
					Instance.SoundCues.NumberOfAssetsLoading +
					Instance.InventoryObjects.NumberOfAssetsLoading +
					Instance.Rooms.NumberOfAssetsLoading + 
					Instance.Shops.NumberOfAssetsLoading +
					OtherAssetsLoading +
					numCharacterPoses;
			}
		}
		public static int OtherAssetsLoading { 
			get => otherAssetsLoading;
			// Clamps at zero: setting -1 when the count is 0 logs an error and stores 0, so this
			// term never makes the total negative.
			set {
				if (value < 0)
					Debug.LogError("ATTEMPTED TO REDUCE LOADING ASSETS BELOW ZERO.");
				otherAssetsLoading = Math.Max(0, value); 
			}
		}

		protected override void OnEnable()
		{
			base.OnEnable();
		}

		public void ReloadDatabases()
		{
			Characters.ReloadDatabase();
			Dates.ReloadDatabase();
			YarnScripts.ReloadDatabase();
			MusicCues.ReloadDatabase();
			SoundCues.ReloadDatabase();
			InventoryObjects.ReloadDatabase();
			Rooms.ReloadDatabase();
			Shops.ReloadDatabase();
		}
	}
}
