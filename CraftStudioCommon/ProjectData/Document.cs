/*
 * Defines three asset kinds: a rich-text document, a sound and a bitmap font. Each sets its Type
 * and pairs SerializeContent with DeserializeContent, which read fields in exactly the order they
 * were written. Document holds a state index and text. Sound holds optional raw bytes behind a
 * presence flag. Font holds a glyph cell size, character ranges, per-character horizontal offsets
 * and a texture, where the offsets list is sized from the ranges.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CraftStudioCommon.ProjectData
{
    //--------------------------------------------------------------------------
    // .csdocument: i32 latestStateIndex (operational transform state), string content (rich text)
    public class Document : Asset
    {
        /// <summary>
        /// Starts empty rather than null because BinaryWriter.Write(string) throws on null, so a
        /// document saved before any edit still serializes.
        /// </summary>
        public string Content = "";
        public int LatestStateIndex;

        public Document(ushort _uiId) : base(_uiId)
        {
        }

        public override ProjectEntryType Type { get { return ProjectEntryType.Document; } }

        protected override void SerializeContent(BinaryWriter _writer)
        {
            _writer.Write(LatestStateIndex);
            // BinaryWriter writes the string with a 7-bit-encoded length prefix and UTF-8 bytes,
            // which ReadString at load reverses.
            _writer.Write(Content);
        }

        protected override void DeserializeContent(BinaryReader _reader)
        {
            LatestStateIndex = _reader.ReadInt32();
            Content = _reader.ReadString();
        }
    }

    //--------------------------------------------------------------------------
    // .cssound: bool hasData, i32 length, sound file bytes (OGG or WAV)
    public class Sound : Asset
    {
        public byte[] RawData;

        public Sound(ushort _uiId) : base(_uiId)
        {
        }

        public override ProjectEntryType Type { get { return ProjectEntryType.Sound; } }

        public void ReplaceRawData(byte[] _rawData)
        {
            RawData = _rawData;
        }

        protected override void SerializeContent(BinaryWriter _writer)
        {
            // The flag lets the reader tell null from data. A non-null empty array is written as
            // present with length 0.
            _writer.Write(RawData != null);
            if (RawData != null) WriteBytes(_writer, RawData);
        }

        protected override void DeserializeContent(BinaryReader _reader)
        {
            // The flag is read first; only when it is true are length-prefixed bytes read,
            // otherwise RawData stays null.
            RawData = _reader.ReadBoolean() ? ReadBytes(_reader) : null;
        }
    }

    //--------------------------------------------------------------------------
    // .csfont: u16 base character width and height, i32 n, n character ranges, i32 n, n x (u16 start, u16 end offsets),
    // texture. Characters are laid out in the texture in rows of cells of the base size, in the order of the ranges.
    public class Font : Asset
    {
        public class CharacterRange
        {
            public char FirstCharacter;
            public char LastCharacter;

            public CharacterRange(char _first, char _last)
            {
                FirstCharacter = _first;
                LastCharacter = _last;
            }
        }

        // Horizontal bounds of a character's glyph in its cell (an end offset of 0 is the cell's width)
        public class CharacterInfo
        {
            public ushort StartOffset;
            public ushort EndOffset;
        }

        public int BaseCharacterWidth = 16;
        public int BaseCharacterHeight = 16;
        /// <summary>
        /// Default range ' ' to '~' covers 126 - 32 + 1 = 95 characters.
        /// </summary>
        public List<CharacterRange> CharacterRanges = new List<CharacterRange> { new CharacterRange(' ', '~') };
        public AssetTexture Texture;
        /// <summary>
        /// One entry per character across all ranges in range order. The index of a character is
        /// its offset inside its range plus the sizes of all earlier ranges.
        /// </summary>
        List<CharacterInfo> maCharacterInfos = new List<CharacterInfo>();

        public Font(ushort _uiId) : base(_uiId)
        {
            // At the default 16x16 cells, a 256x128 texture holds 16 columns by 8 rows = 128
            // cells, enough for the 95 default characters.
            Texture = new AssetTexture(256, 128);
            SetupCharacterInfos();
        }

        public override ProjectEntryType Type { get { return ProjectEntryType.Font; } }

        void SetupCharacterInfos()
        {
            int iCount = 0;
            // For the default range, iCount is 95, so 95 empty infos are added. The loop below
            // only grows the list, so offsets already present are kept.
            foreach (CharacterRange range in CharacterRanges) iCount += range.LastCharacter - range.FirstCharacter + 1;
            while (maCharacterInfos.Count < iCount) maCharacterInfos.Add(new CharacterInfo());
        }

        // Null past the last character
        public CharacterInfo GetCharacterInfoAtIndex(uint _uiIndex)
        {
            // The unsigned index cannot be negative, so one upper-bound check covers every
            // out-of-range case.
            return _uiIndex < maCharacterInfos.Count ? maCharacterInfos[(int)_uiIndex] : null;
        }

        protected override void SerializeContent(BinaryWriter _writer)
        {
            // Sizes are cast to u16, so values above 65535 lose their high bits in the file.
            _writer.Write((ushort)BaseCharacterWidth);
            _writer.Write((ushort)BaseCharacterHeight);
            _writer.Write(CharacterRanges.Count);
            foreach (CharacterRange range in CharacterRanges)
            {
                // Each character is stored as its UTF-16 code unit.
                _writer.Write((ushort)range.FirstCharacter);
                _writer.Write((ushort)range.LastCharacter);
            }
            // The info count is written and read on its own rather than recomputed from the
            // ranges, so the loaded list length is whatever the file holds.
            _writer.Write(maCharacterInfos.Count);
            foreach (CharacterInfo info in maCharacterInfos)
            {
                _writer.Write(info.StartOffset);
                _writer.Write(info.EndOffset);
            }
            WriteBytes(_writer, Texture.RawData);
        }

        protected override void DeserializeContent(BinaryReader _reader)
        {
            // Ranges and infos are cleared before reading so the constructor's defaults do not
            // stay mixed in with the loaded values.
            BaseCharacterWidth = _reader.ReadUInt16();
            BaseCharacterHeight = _reader.ReadUInt16();
            CharacterRanges.Clear();
            for (int i = _reader.ReadInt32(); i > 0; i--)
            {
                CharacterRanges.Add(new CharacterRange((char)_reader.ReadUInt16(), (char)_reader.ReadUInt16()));
            }
            maCharacterInfos.Clear();
            for (int i = _reader.ReadInt32(); i > 0; i--)
            {
                maCharacterInfos.Add(new CharacterInfo { StartOffset = _reader.ReadUInt16(), EndOffset = _reader.ReadUInt16() });
            }
            // The loaded texture replaces the constructor's blank 256x128 one.
            Texture = new AssetTexture(ReadBytes(_reader));
        }
    }
}
