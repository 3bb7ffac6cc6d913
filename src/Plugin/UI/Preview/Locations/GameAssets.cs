namespace Worldhalla.Plugin.UI.Preview.Locations;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SoftReferenceableAssets;
using UnityEngine;

// Reads one object out of Valheim's own asset bundles, the way the game itself does
// (SoftReferenceableAssets).
public static class GameAssets {
	public static T Read<T>(string path, Func<GameObject, T> read) {
		// A new database is built on every call, from both manifest files in the game's build
		// directory.
		AssetBundleDatabase database = new AssetBundleDatabase(new[] {
			Path.Combine(Shared.GetBuildDirectory(), "manifest"),
			Path.Combine(Shared.GetBuildDirectory(), "manifest_extended"),
		});

		AssetLocation location = FindLocation(database, path);
		Dictionary<string, string> paths = database.GetAllBundleNamesAndPaths();

		// The dependencies are opened before the bundle itself; every bundle opened here is
		// unloaded once the prefab has been read.
		List<AssetBundle> opened = new List<AssetBundle>();
		try {
			foreach (string dependency in database.GetAllDependencies(location.m_bundleName)) {
				// A dependency that cannot be opened is not reported; only the bundle being read
				// must open.
				_ = Open(dependency, paths[dependency], opened);
			}

			AssetBundle bundle = Open(location.m_bundleName, paths[location.m_bundleName], opened)
				?? throw new InvalidOperationException($"Bundle '{location.m_bundleName}' could not be opened");
			// The prefab is only valid while its bundle is loaded, so read runs inside the try and
			// must not keep references past it.
			GameObject prefab = bundle.LoadAsset<GameObject>(location.m_path)
				?? throw new InvalidOperationException($"'{location.m_path}' is not in bundle '{location.m_bundleName}'");
			return read(prefab);
		} finally {
			foreach (AssetBundle bundle in opened) {
				// Unload(true) also destroys the loaded objects, so anything returned by read must
				// be a copy or plain data.
				bundle.Unload(true);
			}
		}
	}

	// An icon as pixels: the rect is the sprite's own area on its texture, and copying by that
	// rect is what the atlas demands.
	public static Texture2D Copy(Sprite sprite) {
		Rect rect = sprite.textureRect;
		Texture2D source = sprite.texture;

		// The atlases are imported as compressed textures: GetPixels cannot read those from the
		// CPU. Blit them through a render texture and read that back instead.
		RenderTexture view = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
		RenderTexture previous = RenderTexture.active;
		try {
			Graphics.Blit(source, view);
			RenderTexture.active = view;
			// The rect is in pixels of the source texture; its size is truncated to whole pixels.
			Texture2D copy = new Texture2D((int) rect.width, (int) rect.height, TextureFormat.RGBA32, false);
			// ReadPixels reads from the active render texture, so view must be made active before
			// this line.
			copy.ReadPixels(rect, 0, 0);
			copy.Apply(false);
			return copy;
		} finally {
			// The previous active target is restored even on failure, so other rendering is left
			// as it was.
			RenderTexture.active = previous;
			RenderTexture.ReleaseTemporary(view);
		}
	}

	private static AssetLocation FindLocation(AssetBundleDatabase database, string path) {
		// A linear search over all assets: the first asset whose path matches wins.
		foreach (AssetID id in database.GetAllAssetIDs()) {
			AssetLocation location = database.GetLocation(id);
			if (location.m_path == path) {
				return location;
			}
		}

		throw new InvalidOperationException($"'{path}' is not in the asset manifests");
	}

	// A bundle that is already open is used as it is and left open.
	private static AssetBundle Open(string name, string path, List<AssetBundle> opened) {
		AssetBundle existing = FindOpen(name);
		if (existing is not null) {
			return existing;
		}

		AssetBundle bundle = AssetBundle.LoadFromFile(path);
		// The comparison uses Unity's overloaded equality, which also treats a destroyed bundle as
		// null.
		if (bundle == null) {
			// LoadFromFile hands back null when the bundle is already open: find it.
			return FindOpen(name);
		}

		opened.Add(bundle);
		return bundle;
	}

	private static AssetBundle FindOpen(string name) {
		return AssetBundle.GetAllLoadedAssetBundles().FirstOrDefault(bundle => bundle.name == name);
	}
}
