/*
 * Reads a binary glTF container from a file or stream into an ordered list of chunks and pulls an
 * embedded thumbnail out of it. Parse checks the header, then lets Chunk.Generate read one chunk
 * at a time until the stream position reaches the total length from the header. GetThumbnailInfo
 * finds the first JSON chunk, looks there for an image named Thumbnail, follows its bufferView
 * into a binary chunk and decodes those bytes as a texture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Extensions = Newtonsoft.Json.Linq.Extensions;

namespace ALVERIX.SolvaZo.AssetGenerator
{
	/// <summary>
	/// creates vrm instance
	/// </summary>
	public class VRMParserCore
	{
		private const uint MAGIC = 0x46546C67; //glTF in ASCII as a little-endian uint
		private const string THUMBNAIL_NAME = "Thumbnail";
		private readonly List<Chunk> chunks = new List<Chunk>();

		/// <summary>
		/// Returns null when the chunk at index is of another type; an index outside the list
		/// throws.
		/// </summary>
		public T GetChunk<T>(int index) where T : Chunk
		{
			return chunks[index] as T;
		}

		public VRMParserCore(string path)
		{
			using (FileStream fileStream = File.OpenRead(path))
			using (BinaryReader reader = new BinaryReader(fileStream))
			{
				Parse(reader);
			}
		}

		public VRMParserCore(Stream stream)
		{
			using (BinaryReader reader = new BinaryReader(stream))
			{
				Parse(reader);
			}
		}

		/// <summary>
		/// On a wrong magic number or a version above 2, it logs and returns with the chunk list
		/// empty, so GetJSONChunk then returns null.
		/// </summary>
		private void Parse(BinaryReader reader)
		{
				if (reader.ReadUInt32() != MAGIC)
				{
					Debug.LogWarning("Not a VRM File!");
					return;
				}

				var version = reader.ReadUInt32();
				if (version > 2)
				{
					Debug.LogWarning($"VRM File Version ({version}) too early to handle!");
					return;
				}

				uint length = reader.ReadUInt32();
				// The third header word is the byte length of the whole container, header
				// included, so comparing it with the absolute stream position stops after the last
				// chunk; the stream must start at the container's first byte.
				while (reader.BaseStream.Position < length)
				{
					Chunk chunk = Chunk.Generate(reader);
					chunks.Add(chunk);
				}
		}

		public JSONChunk GetJSONChunk()
		{
			foreach (var chunk in chunks)
			{
				if (chunk is JSONChunk json) return json;
			}

			return null;
		}

		public Texture2D GetThumbnailInfo()
		{
			var json = GetJSONChunk();
			if (json != null)
			{
				var token = json.GetProperty("images");
				int textureIndex = -1;

				if (token != null)
				{
					if (token is JArray jsonImages)
					{
						var count = jsonImages.Count;
						// Only the first image named exactly Thumbnail counts: entries without a
						// string name are skipped, but after a match, a missing or non-integer
						// bufferView ends the search with textureIndex still -1.
						for (int i = 0; i < count; i++)
						{
							if (!(jsonImages[i] is JObject jsonImage)) continue;
							if (!jsonImage.TryGetValue("name", out var idToken)) continue;
							if (idToken.Type != JTokenType.String) continue;
							if (idToken.Value<string>() != THUMBNAIL_NAME) continue;

							if (!jsonImage.TryGetValue("bufferView", out var bufferViewId)) break;
							if (bufferViewId.Type != JTokenType.Integer) break;
							textureIndex = bufferViewId.Value<int>();

							break;
						}
					}
				}

				if (textureIndex >= 0)
				{
					var jsonBufferViews = json.GetProperty("bufferViews");
					if (jsonBufferViews is JArray bufferViews)
					{
						if (textureIndex < bufferViews.Count)
						{
							var bufferView = bufferViews[textureIndex];
							var bufferIndex = bufferView?["buffer"]?.Value<int>();
							// byteOffset defaults to 0 when absent, while buffer and byteLength
							// are both required.
							var byteOffset = bufferView?["byteOffset"]?.Value<int>() ?? 0;
							var size = bufferView?["byteLength"]?.Value<int>();

							if (bufferIndex != null && size != null)
							{
								var bufferId = bufferIndex.Value;
								var byteLength = size.Value;

								// Buffer n is read from chunk n + 1, after the JSON chunk at
								// position 0; with three chunks, only buffer ids 0 and 1 pass this
								// check.
								if (bufferId < 0 || bufferId >= chunks.Count - 1)
								{
									Debug.LogWarning($"Buffer index out of bounds ({bufferId})");
									return null;
								}

								if (chunks[bufferId + 1] is BinaryChunk binaryChunk)
								{
									var bytes = binaryChunk.binaryData;

									// Written as byteOffset > bytes.Length - byteLength so
									// byteOffset + byteLength is never computed and cannot
									// overflow; e.g. with 100 bytes, offset 90 and length 20, 90 >
									// 80 rejects it.
									if (bytes == null || byteOffset < 0 || byteLength < 0 || byteOffset > bytes.Length - byteLength)
									{
										Debug.LogWarning($"bufferView range out of bounds ({byteOffset}+{byteLength})");
										return null;
									}

									var buffer = new byte[byteLength];
									Array.Copy(bytes, byteOffset, buffer, 0, byteLength);

									// LoadImage replaces the 2x2 size and contents with the
									// decoded image; on failure the texture is destroyed so no
									// unused object is left.
									var thumbnail = new Texture2D(2, 2);

									if (thumbnail.LoadImage(buffer))
									{
										return thumbnail;
									}
									else
									{
										UnityEngine.Object.DestroyImmediate(thumbnail);
										Debug.LogWarning("Image not readable");
									}
								}
							}
						}
						else
						{
							Debug.LogWarning($"Array index out of bounds ({textureIndex}/{bufferViews.Count})");
						}
					}
					else
					{
						Debug.LogWarning("bufferViews corrupted");
					}
				}
			}

			return null;
		}
	}
}
