/*
 * Decodes a chunk's bytes as text, keeps that text in JSONText, and parses it, throwing when the
 * top level is not a JSON object. GetProperty then walks a dot-separated path through the parsed
 * object one key at a time.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace ALVERIX.SolvaZo.AssetGenerator
{
	/// <summary>
	/// Class that represents the JSON portion of the GLB
	/// </summary>
	public class JSONChunk : Chunk
	{
		private JObject JsonObject = null;

		public JSONChunk(BinaryReader reader, uint length) : base(reader, length) { }

		internal override void ReadData(byte[] BinaryData)
		{
			using MemoryStream stream = new MemoryStream(BinaryData);
			using StreamReader streamReader = new StreamReader(stream);
			JSONText = streamReader.ReadToEnd();
			if (JsonConvert.DeserializeObject(JSONText) is JObject obj)
			{
				JsonObject = obj;
			}
			else
			{
				throw new System.Exception("Json parsing failed");
			}
		}

		public JToken GetProperty(string path)
		{
			// A path such as "extensions.VRM" descends two levels; it returns null as soon as a
			// key is missing or the current token is not an object, so array elements cannot be
			// reached by path.
			var relativePath = path.Split(".".ToCharArray());
			JToken token = JsonObject;

			for (int i = 0; i < relativePath.Length; i++)
			{
				if (token is JObject parent)
				{
					if (parent.TryGetValue(relativePath[i], out JToken child))
					{
						if (child is null)
						{
							return null;
						}
						else
						{
							token = child;
						}
					}
					else
					{
						return null;
					}
				}
				else
				{
					return null;
				}
			}

			return token;
		}

		public string JSONText { get; private set; } = "";
	}
}
