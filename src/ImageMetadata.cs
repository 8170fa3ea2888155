/*
 * Reads and writes star ratings, favourite flags, JPEG capture dates and JPEG GPS coordinates in
 * image metadata, choosing a code path from the lowercased file extension. GetRating, SetRating,
 * GetImageRating and SetFavoriteMetadata dispatch to per-format routines. PNG, TIFF and HEIC reads
 * use WPF decoders and metadata queries, JPEG uses ExifLibrary, and WebP uses plain string edits
 * on the XMP packet obtained through WebPMux. The readers catch every exception and report 0 or
 * false, so an unreadable file looks the same as an unrated one. Most writers capture the file's
 * times and attributes first and restore them in a finally block, so a metadata edit does not move
 * the file's dates.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using ExifLibrary;
using System.Text;

namespace WindowsPhotoGalery
{
    /// <summary>
    /// Képek csillag értékelésének és kedvenc jelölésének olvasója/írója Exif/XMP metaadatokból.
    /// Támogatja: PNG (/tEXt/{str=Rating}), JPG (Exif/XMP APP1), WebP (XMP Rating),
    /// HEIC (ifd/{ushort=18246}), és TIFF (ifd/{ushort=18246}).
    /// </summary>
    public static class ImageMetadata
    {
        // ─── Getters ───

        /// <summary>
        /// PNG csillag értékelés kiolvasása (Windows "Rating" formátum).
        /// </summary>
        public static int GetPngRating(string fileName)
        {
            // Reads the Rating keyword from the first frame's PNG text metadata. Any failure, such
            // as a non-PNG file or a missing frame, falls into the catch and yields 0.
            try
            {
                using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // OnLoad makes the decoder read everything before the using block closes the
                    // stream, so the file is not held open afterwards.
                    var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    var frame = decoder.Frames[0];
                    var meta = frame.Metadata as BitmapMetadata;
                    if (meta == null) return 0;

                    var val = meta.GetQuery("/tEXt/{str=Rating}");
                    if (val != null)
                    {
                        int rating;
                        // Only text that parses to an integer from 1 to 5 counts. For example "3"
                        // returns 3, while "0", "6" or "three" all reach the final return 0.
                        if (int.TryParse(val.ToString(), out rating) && rating >= 1 && rating <= 5)
                            return rating;
                    }
                }
            }
            catch { }
            return 0;
        }

        /// <summary>TIFF csillag értékelés kiolvasása (ifd/{ushort=18246}).</summary>
        public static int GetTiffRating(string fileName)
        {
            // Follows the same pattern as the PNG reader, but here the rating lives in TIFF IFD
            // tag 18246 of the first frame and is numeric rather than text.
            try
            {
                using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var decoder = new TiffBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    if (decoder.Frames.Count == 0) return 0;
                    var meta = decoder.Frames[0].Metadata as BitmapMetadata;
                    if (meta == null) return 0;

                    var val = meta.GetQuery("/ifd/{ushort=18246}");
                    if (val != null)
                    {
                        // Convert.ToInt32 accepts whatever boxed integer type the query returns. A
                        // value outside 1–5 is treated as unrated.
                        int r = Convert.ToInt32(val);
                        if (r >= 1 && r <= 5) return r;
                    }
                }
            }
            catch { }
            return 0;
        }

        /// <summary>JPG csillag értékelés kiolvasása (Exif/XMP APP1).</summary>
        public static int GetJpegRating(string fileName)
        {
            // Scans every ExifLibrary property of the JPEG for the Rating tag and returns the
            // first value from 1 to 5. A non-JPEG file makes the cast yield null, so the result is
            // 0.
            try
            {
                var jpeg = ImageFile.FromFile(fileName) as JPEGFile;
                if (jpeg != null)
                {
                    foreach (var prop in jpeg.Properties)
                    {
                        if (prop.Tag == ExifTag.Rating)
                        {
                            int rating = Convert.ToInt32(prop.Value);
                            // An out-of-range Rating does not end the loop, so a later Rating
                            // property can still be returned.
                            if (rating >= 1 && rating <= 5) return rating;
                        }
                    }
                }
            }
            catch { }
            return 0;
        }

        // ─── Rating Helpers ───

        /// <summary>Set xmp:Rating in WebP file XMP.</summary>
        private static bool SetWebPRating(string fileName, int starRating)
        {
            // File times and attributes are captured before any write, so the finally block can
            // put them back even when the method returns early or fails.
            DateTime originalCreationTimeUtc = File.GetCreationTimeUtc(fileName);
            DateTime originalLastWriteTimeUtc = File.GetLastWriteTimeUtc(fileName);
            DateTime originalLastAccessTimeUtc = File.GetLastAccessTimeUtc(fileName);
            FileAttributes originalAttributes = File.GetAttributes(fileName);

            try
            {
                // The whole file is read into memory. WebPMux extracts the XMP data here and later
                // returns a rebuilt byte array, which replaces the file in one WriteAllBytes call.
                byte[] webpData = File.ReadAllBytes(fileName);
                byte[] xmpBytes = WebPMux.GetXmp(webpData);
                string xmp;

                if (xmpBytes != null && xmpBytes.Length > 0)
                {
                    xmp = Encoding.UTF8.GetString(xmpBytes);
                }
                else
                {
                    // When the file carries no XMP, a minimal packet is used as the starting text:
                    // its empty Description already declares the xmp namespace.
                    xmp = "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>" +
                          "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">" +
                          "<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">" +
                          "<rdf:Description xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\"></rdf:Description>" +
                          "</rdf:RDF></x:xmpmeta><?xpacket end=\"w\"?>";
                }

                // GetXmpValue only matches the element form <xmp:Rating>n</xmp:Rating>. A rating
                // stored as an attribute of rdf:Description is not seen and counts as absent.
                string existingRating = GetXmpValue(xmp, "xmp:Rating");

                // Zero or a negative value means clear. If there is nothing to remove, the file is
                // left untouched and true is returned.
                if (starRating <= 0)
                {
                    if (string.IsNullOrEmpty(existingRating))
                        return true;

                    string resetTag = "<xmp:Rating>" + existingRating + "</xmp:Rating>";
                    // Replace removes every occurrence of exactly this element text, not just the
                    // first one.
                    xmp = xmp.Replace(resetTag, "");
                    byte[] resetXmpBytes = Encoding.UTF8.GetBytes(xmp);
                    byte[] resetNewWebpData = WebPMux.SetXmp(webpData, resetXmpBytes);
                    File.WriteAllBytes(fileName, resetNewWebpData);
                    return true;
                }

                string newRating = starRating.ToString();
                // Writing the same value again is skipped, so an unchanged rating does not rewrite
                // the file.
                if (existingRating == newRating) return true;

                if (!string.IsNullOrEmpty(existingRating))
                {
                    // Swaps the value in place. For example, with starRating 4,
                    // <xmp:Rating>2</xmp:Rating> becomes <xmp:Rating>4</xmp:Rating>.
                    xmp = xmp.Replace("<xmp:Rating>" + existingRating + "</xmp:Rating>", "<xmp:Rating>" + newRating + "</xmp:Rating>");
                }
                else
                {
                    // As with the favourite, the xmp namespace is declared on the first Description
                    // start tag when the packet declares it nowhere.
                    if (xmp.IndexOf("xmlns:xmp=", StringComparison.Ordinal) < 0)
                    {
                        int nsStart = xmp.IndexOf("<rdf:Description", StringComparison.Ordinal);
                        if (nsStart < 0) return false;
                        int nsEnd = xmp.IndexOf(">", nsStart, StringComparison.Ordinal);
                        if (nsEnd < 0) return false;
                        // When the first Description is self-closing, nsEnd steps back onto the
                        // '/'. The declaration then lands before "/>", and the tag stays
                        // self-closing for the branch below to open.
                        if (xmp[nsEnd - 1] == '/') nsEnd--;
                        xmp = xmp.Insert(nsEnd, " xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\"");
                    }

                    // The new element goes just before the first closing Description tag, so in a
                    // packet with several Description elements it joins the first one that has a
                    // closing tag.
                    int descEnd = xmp.IndexOf("</rdf:Description>", StringComparison.Ordinal);
                    if (descEnd >= 0)
                    {
                        xmp = xmp.Insert(descEnd, "<xmp:Rating>" + newRating + "</xmp:Rating>");
                    }
                    else
                    {
                        // With no closing tag the Description is self-closing, so its "/>" is cut
                        // out and replaced by ">", the element and a closing tag. For example
                        // <rdf:Description xmlns:xmp="…"/> becomes <rdf:Description
                        // xmlns:xmp="…"><xmp:Rating>3</xmp:Rating></rdf:Description>.
                        int descStart = xmp.IndexOf("<rdf:Description", StringComparison.Ordinal);
                        if (descStart < 0) return false;
                        int descTagEnd = xmp.IndexOf("/>", descStart, StringComparison.Ordinal);
                        if (descTagEnd < 0) return false;
                        xmp = xmp.Substring(0, descTagEnd) + "><xmp:Rating>" + newRating + "</xmp:Rating></rdf:Description>" + xmp.Substring(descTagEnd + 2);
                    }
                }

                byte[] newXmpBytes = Encoding.UTF8.GetBytes(xmp);
                byte[] newWebpData = WebPMux.SetXmp(webpData, newXmpBytes);
                File.WriteAllBytes(fileName, newWebpData);
                return true;
            }
            catch
            {
                // Any exception, whether from reading, WebPMux or writing, is reported only as
                // false.
                return false;
            }
            finally
            {
                // The existence check keeps the restore from throwing inside finally if the file
                // is no longer there.
                if (File.Exists(fileName))
                {
                    File.SetCreationTimeUtc(fileName, originalCreationTimeUtc);
                    File.SetLastWriteTimeUtc(fileName, originalLastWriteTimeUtc);
                    File.SetLastAccessTimeUtc(fileName, originalLastAccessTimeUtc);
                    File.SetAttributes(fileName, originalAttributes);
                }
            }
        }

        /// <summary>Universal rating getter (0=none, 1-5=stars).</summary>
        public static int GetRating(string fileName)
        {
            // Missing paths and unknown extensions give 0, the same value as an unrated image, so
            // callers cannot tell these cases apart.
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName)) return 0;
            // Extension matching is case-insensitive. The pairs .tif/.tiff, .jpg/.jpeg and
            // .heic/.heif are treated alike.
            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            if (ext == ".png") return GetPngRating(fileName);
            if (ext == ".tif" || ext == ".tiff") return GetTiffRating(fileName);
            if (ext == ".jpg" || ext == ".jpeg") return GetJpegRating(fileName);
            if (ext == ".webp") return GetWebPRating(fileName);
            if (ext == ".heic" || ext == ".heif") return GetHeicRating(fileName);
            return 0;
        }

        /// <summary>PNG csillag értékelés beállítása (0=törlés, 1-5=csillagok).</summary>
        public static bool SetPngRating(string fileName, int starRating)
        {
            // The re-encoded image is written to a side file next to the original and then copied
            // over it, so a failed encode leaves the original bytes in place.
            string tempFile = fileName + ".rating.tmp";

            DateTime originalCreationTimeUtc = File.GetCreationTimeUtc(fileName);
            DateTime originalLastWriteTimeUtc = File.GetLastWriteTimeUtc(fileName);
            DateTime originalLastAccessTimeUtc = File.GetLastAccessTimeUtc(fileName);
            FileAttributes originalAttributes = File.GetAttributes(fileName);

            try
            {
                // Clamps to 0–5, where 0 means remove the rating. For example, -1 becomes 0 and 9
                // becomes 5.
                if (starRating <= 0) starRating = 0;
                if (starRating > 5) starRating = 5;

                BitmapFrame currentFrame;
                // OnLoad caches the pixels so the frame stays usable after the stream closes. It
                // also means the original file is not locked when it is overwritten below.
                using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    currentFrame = decoder.Frames[0];
                }

                BitmapMetadata meta = null;
                // Frame metadata is frozen, so a clone is edited instead. A frame with no metadata
                // gets a fresh PNG metadata block.
                if (currentFrame.Metadata != null)
                    meta = currentFrame.Metadata.Clone() as BitmapMetadata;
                if (meta == null)
                    meta = new BitmapMetadata("png");

                if (starRating == 0)
                {
                    // A failed removal is ignored, so clearing an image that never had a rating
                    // still re-encodes and reports success.
                    try { meta.RemoveQuery("/tEXt/{str=Rating}"); } catch { }
                }
                else
                {
                    // Stored as decimal text in a tEXt chunk with the keyword Rating, the same
                    // place GetPngRating reads.
                    meta.SetQuery("/tEXt/{str=Rating}", starRating.ToString());
                }

                // Rebuilds the frame from the decoded pixels with the edited metadata, carrying
                // over the thumbnail and colour contexts.
                var newFrame = BitmapFrame.Create(currentFrame, currentFrame.Thumbnail, meta, currentFrame.ColorContexts);

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(newFrame);

                using (var outStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    encoder.Save(outStream);
                }

                // Copy with overwrite replaces the original's contents, and the side file is then
                // deleted.
                File.Copy(tempFile, fileName, true);
                File.Delete(tempFile);
                return true;
            }
            catch
            {
                // Cleanup on failure is itself guarded, so a second error cannot escape the catch.
                try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
                return false;
            }
            finally
            {
                // Restoring runs on both success and failure, so the file's dates stay as they
                // were before the edit.
                File.SetCreationTimeUtc(fileName, originalCreationTimeUtc);
                File.SetLastWriteTimeUtc(fileName, originalLastWriteTimeUtc);
                File.SetLastAccessTimeUtc(fileName, originalLastAccessTimeUtc);
                File.SetAttributes(fileName, originalAttributes);
            }
        }

        // ─── TIFF XMP helpers ───

        private static string ReadTiffXmpPacket(string fileName, out uint xmpOffset, out uint xmpLength, out long xmpEntryPosition)
        {
            // Walks the first IFD of a little-endian TIFF looking for tag 700 and returns that
            // entry's data decoded as UTF-8. It also reports where the data lies and where the
            // 12-byte directory entry starts, so the caller can patch it. Returns null when no
            // such entry exists; another byte order or a wrong magic number throws.
            xmpOffset = 0; xmpLength = 0; xmpEntryPosition = 0;
            using (var fs = new FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            using (var reader = new System.IO.BinaryReader(fs))
            {
                byte b1 = reader.ReadByte(), b2 = reader.ReadByte();
                // Only the little-endian byte-order mark is accepted. Other files throw
                // NotSupportedException, which UpdateTiffMicrosoftRating turns into false.
                bool le = (b1 == 0x49 && b2 == 0x49);
                if (!le) throw new NotSupportedException("A teszt egyelőre csak little-endian TIFF-et kezel.");
                ushort magic = reader.ReadUInt16();
                if (magic != 42) throw new System.IO.InvalidDataException("Nem érvényes TIFF fájl.");
                // The four bytes after the magic number give the absolute offset of the first IFD.
                // Only that directory is scanned, not any chained after it.
                uint ifd0 = reader.ReadUInt32();
                fs.Position = ifd0;
                ushort ec = reader.ReadUInt16();
                for (int i = 0; i < ec; i++)
                {
                    // Each entry is 12 bytes: tag, type, count and a four-byte value or offset. ep
                    // remembers the entry's start so the caller can rewrite its count at +4 and
                    // its offset at +8.
                    long ep = fs.Position;
                    ushort tag = reader.ReadUInt16();
                    ushort type = reader.ReadUInt16();
                    uint count = reader.ReadUInt32();
                    uint val = reader.ReadUInt32();
                    if (tag == 700)
                    {
                        xmpEntryPosition = ep;
                        xmpOffset = val;
                        // The count is used directly as a byte length, so the packet is read as
                        // count bytes starting at the offset held in the entry.
                        xmpLength = count;
                        long save = fs.Position;
                        fs.Position = val;
                        byte[] data = reader.ReadBytes((int)count);
                        fs.Position = save;
                        return Encoding.UTF8.GetString(data);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Edits the XMP packet of an already written TIFF and stores the result by appending it to
        /// the end of the file and repointing the tag 700 entry at it, so nothing else in the file
        /// moves. A ratingPercent of 0 strips both rating elements; any other value rewrites
        /// MicrosoftPhoto:Rating. Returns false when there is no XMP or on any error.
        /// </summary>
        private static bool UpdateTiffMicrosoftRating(string fileName, int ratingPercent)
        {
            try
            {
                uint xmpOffset, xmpLength;
                long xmpEntryPosition;
                string xmp = ReadTiffXmpPacket(fileName, out xmpOffset, out xmpLength, out xmpEntryPosition);
                // A file without a tag 700 packet is left unchanged and reported as false.
                if (string.IsNullOrEmpty(xmp)) return false;

                if (ratingPercent == 0)
                {
                    xmp = RemoveXmpElement(xmp, "MicrosoftPhoto:Rating");
                    xmp = RemoveXmpElement(xmp, "xmp:Rating");
                }
                else
                {
                    // Only an existing element is rewritten and nothing is inserted; xmp:Rating is
                    // not touched on this path. For example, percent 50 turns
                    // <MicrosoftPhoto:Rating>25</MicrosoftPhoto:Rating> into
                    // <MicrosoftPhoto:Rating>50</MicrosoftPhoto:Rating>.
                    xmp = ReplaceXmpElementValue(xmp, "MicrosoftPhoto:Rating", ratingPercent.ToString());
                }

                byte[] xmpBytes = System.Text.Encoding.UTF8.GetBytes(xmp);

                using (var fs = new FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                using (var writer = new System.IO.BinaryWriter(fs))
                {
                    // The new packet goes at the current end of file, and the old packet bytes
                    // stay in place but are no longer referenced. The offset is stored as uint
                    // because TIFF offsets are 32-bit.
                    fs.Position = fs.Length;
                    uint newOffset = (uint)fs.Position;
                    writer.Write(xmpBytes);
                    // Patches the entry's count field with the new byte length, then its value
                    // field with the new offset. The entry's type field is left as it was.
                    fs.Position = xmpEntryPosition + 4;
                    writer.Write((uint)xmpBytes.Length);
                    fs.Position = xmpEntryPosition + 8;
                    writer.Write(newOffset);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Cuts the first &lt;name&gt;…&lt;/name&gt; element, tags included, out of the packet, or
        /// returns the text unchanged if either tag is missing. Only a start tag without attributes
        /// is matched.
        /// </summary>
        private static string RemoveXmpElement(string xmp, string elementName)
        {
            string startTag = "<" + elementName + ">";
            string endTag = "</" + elementName + ">";
            int start = xmp.IndexOf(startTag, StringComparison.Ordinal);
            if (start < 0) return xmp;
            int end = xmp.IndexOf(endTag, start, StringComparison.Ordinal);
            if (end < 0) return xmp;
            end += endTag.Length;
            return xmp.Substring(0, start) + xmp.Substring(end);
        }

        /// <summary>
        /// Replaces the text between the first matching start and end tags with newValue. For
        /// example, &lt;A&gt;7&lt;/A&gt; becomes &lt;A&gt;9&lt;/A&gt; for newValue "9". Returns the
        /// input unchanged when either tag is missing.
        /// </summary>
        private static string ReplaceXmpElementValue(string xmp, string elementName, string newValue)
        {
            string startTag = "<" + elementName + ">";
            string endTag = "</" + elementName + ">";
            int start = xmp.IndexOf(startTag, StringComparison.Ordinal);
            if (start < 0) return xmp;
            start += startTag.Length;
            int end = xmp.IndexOf(endTag, start, StringComparison.Ordinal);
            if (end < 0) return xmp;
            return xmp.Substring(0, start) + newValue + xmp.Substring(end);
        }

        /// <summary>TIFF csillag értékelés beállítása.</summary>
        public static bool SetTiffRating(string fileName, int starRating)
        {
            // Uses the same side-file-then-copy pattern as the PNG setter. It writes the star
            // count and a percentage into IFD tags 18246 and 18249, then patches the XMP packet of
            // the copied result.
            string tempFile = fileName + ".rating.tmp";
            DateTime originalCreationTimeUtc = File.GetCreationTimeUtc(fileName);
            DateTime originalLastWriteTimeUtc = File.GetLastWriteTimeUtc(fileName);
            DateTime originalLastAccessTimeUtc = File.GetLastAccessTimeUtc(fileName);
            FileAttributes originalAttributes = File.GetAttributes(fileName);

            try
            {
                // Clamps to 0–5. For example, -3 becomes 0 (clear) and 8 becomes 5.
                if (starRating < 0) starRating = 0;
                if (starRating > 5) starRating = 5;

                BitmapFrame currentFrame;
                using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var decoder = new TiffBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    currentFrame = decoder.Frames[0];
                }

                BitmapMetadata meta = null;
                if (currentFrame.Metadata != null)
                    meta = currentFrame.Metadata.Clone() as BitmapMetadata;
                if (meta == null)
                    meta = new BitmapMetadata("tiff");

                // Clearing removes both IFD tags and sets the Rating property to 0. Each step is
                // guarded so a missing tag does not abort the clear.
                if (starRating == 0)
                {
                    try { meta.RemoveQuery("/ifd/{ushort=18246}"); } catch { }
                    try { meta.RemoveQuery("/ifd/{ushort=18249}"); } catch { }
                    try { meta.Rating = 0; } catch { }
                }

                ushort percent = 0;
                if (starRating > 0)
                {
                    // Maps stars to percent: 1→1, 2→25, 3→50, 4→75, 5→99. A rating of 0 stays 0,
                    // which later tells the XMP patch to remove the rating elements.
                    switch (starRating)
                    {
                        case 1: percent = 1; break;
                        case 2: percent = 25; break;
                        case 3: percent = 50; break;
                        case 4: percent = 75; break;
                        case 5: percent = 99; break;
                    }
                }

                if (starRating == 0)
                {
                    try { meta.RemoveQuery("/ifd/{ushort=18246}"); } catch { }
                    try { meta.RemoveQuery("/ifd/{ushort=18249}"); } catch { }
                }
                else
                {
                    // Star count and percent are both written as ushort. meta.Rating is set too,
                    // so WIC's own rating property agrees with the raw tags.
                    meta.SetQuery("/ifd/{ushort=18246}", (ushort)starRating);
                    meta.SetQuery("/ifd/{ushort=18249}", percent);
                    meta.Rating = starRating;
                }

                // Rebuilds the frame with the edited metadata, keeping thumbnail and colour
                // contexts, before encoding it to the side file.
                var newFrame = BitmapFrame.Create(currentFrame, currentFrame.Thumbnail, meta, currentFrame.ColorContexts);

                var encoder = new TiffBitmapEncoder();
                encoder.Frames.Add(newFrame);

                using (var outStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    encoder.Save(outStream);
                }

                // After this copy, fileName holds the re-encoded TIFF, which is the file the
                // following XMP patch opens and extends.
                File.Copy(tempFile, fileName, true);
                File.Delete(tempFile);

                // Manual XMP patch: append the updated XMP and point tag 700 at it.
                UpdateTiffMicrosoftRating(fileName, percent);

                // True is returned once the copy succeeds. The XMP patch catches its own errors,
                // and its result does not change this return value.
                return true;
            }
            catch
            {
                try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
                return false;
            }
            finally
            {
                // The restore runs after the XMP patch as well, so the appended bytes do not
                // change the file's dates.
                File.SetCreationTimeUtc(fileName, originalCreationTimeUtc);
                File.SetLastWriteTimeUtc(fileName, originalLastWriteTimeUtc);
                File.SetLastAccessTimeUtc(fileName, originalLastAccessTimeUtc);
                File.SetAttributes(fileName, originalAttributes);
            }
        }

        // ─── WebP / Favorite ───

        /// <summary>Egyetlen <tagName>érték</tagName> kiolvasása régex nélkül az XMP packetből.</summary>
        private static string GetXmpValue(string xmp, string tagName)
        {
            // Finds the first <tag>…</tag> by plain text search and returns the inner text. For
            // example, "<xmp:Rating>3</xmp:Rating>" gives "3". Returns null when either tag is
            // missing; an element with attributes, or a self-closing one, is not matched.
            string startTag = "<" + tagName + ">";
            string endTag = "</" + tagName + ">";

            int start = xmp.IndexOf(startTag, StringComparison.Ordinal);
            if (start < 0) return null;
            start += startTag.Length;

            int end = xmp.IndexOf(endTag, start, StringComparison.Ordinal);
            if (end < 0) return null;

            return xmp.Substring(start, end - start);
        }

        /// <summary>
        /// WebP kedvenc: az XMP-be mentett
        /// "TalneTor:Favorite" = 1 jelölő olvasása.
        /// </summary>
        private static bool GetWebPFavorite(string fileName)
        {
            // Reads the favourite flag from the WebP XMP packet. Only the exact text "1" counts; a
            // missing packet, a missing element or any error gives false.
            try
            {
                byte[] webpData = File.ReadAllBytes(fileName);
                byte[] xmpBytes = WebPMux.GetXmp(webpData);
                if (xmpBytes == null || xmpBytes.Length == 0) return false;

                string xmp = Encoding.UTF8.GetString(xmpBytes);
                string value = GetXmpValue(xmp, "TalneTor:Favorite");
                return value == "1";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>TIFF kedvenc kiolvasása (rating >= 4).</summary>
        private static bool GetTiffFavorite(string fileName) { return GetTiffRating(fileName) >= 4; }

        /// <summary>TIFF kedvenc beállítása.</summary>
        private static bool SetTiffFavorite(string fileName, bool favorite) { return SetTiffRating(fileName, favorite ? 4 : 1); }

        /// <summary>
        /// JPEG Gyártási/Készítési idő (DateTimeOriginal, DateTimeDigitized, DateTime) módosítása EXIF metaadatokkal;
        /// siker esetén a fájl létrehozási ideje is az új dátum lesz.
        /// </summary>
        public static bool SetJpegCreationTime(string fileName, DateTime newDate)
        {
            // Rewrites the three Exif date tags to newDate through ExifLibrary. On success the
            // file's creation time becomes newDate, while its other times and attributes are
            // restored.
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName)) return false;
            DateTime originalCreationTimeUtc = File.GetCreationTimeUtc(fileName);
            DateTime originalLastWriteTimeUtc = File.GetLastWriteTimeUtc(fileName);
            DateTime originalLastAccessTimeUtc = File.GetLastAccessTimeUtc(fileName);
            FileAttributes originalAttributes = File.GetAttributes(fileName);

            bool success = false;
            try
            {
                var jpeg = ImageFile.FromFile(fileName) as JPEGFile;
                // A non-JPEG file makes the cast yield null. The finally block still runs and
                // restores the original times.
                if (jpeg == null) return false;

                SetJpegDateProperty(jpeg, ExifTag.DateTimeOriginal, newDate);
                SetJpegDateProperty(jpeg, ExifTag.DateTimeDigitized, newDate);
                SetJpegDateProperty(jpeg, ExifTag.DateTime, newDate);

                // Saving rewrites the file in place through ExifLibrary.
                jpeg.Save(fileName);
                success = true;
                return true;
            }
            catch (Exception ex)
            {
                // Unlike the other writers, this method shows a failure to the user in a message
                // box, with the exception type and message, before returning false.
                MessageBox.Show("JPG EXIF mentési hiba:\n\n" + ex.GetType().Name + "\n\n" + ex.Message, "WindowsPhotoGalery", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                if (File.Exists(fileName))
                {
                    File.SetLastWriteTimeUtc(fileName, originalLastWriteTimeUtc);
                    File.SetLastAccessTimeUtc(fileName, originalLastAccessTimeUtc);
                    // ToUniversalTime treats a DateTime of unspecified kind as local time and
                    // converts it before it becomes the creation time.
                    File.SetCreationTimeUtc(fileName, success ? newDate.ToUniversalTime() : originalCreationTimeUtc);
                    File.SetAttributes(fileName, originalAttributes);
                }
            }
        }

        /// <summary>
        /// Sets the first property with this tag to value, or adds a new property when none exists.
        /// Only the first match is changed.
        /// </summary>
        private static void SetJpegDateProperty(JPEGFile jpeg, ExifTag tag, DateTime value)
        {
            foreach (var prop in jpeg.Properties)
            {
                if (prop.Tag == tag)
                {
                    prop.Value = value;
                    return;
                }
            }
            jpeg.Properties.Add(tag, value);
        }

        /// <summary>
        /// JPG csillag értékelés beállítása: Exif Rating (18246) + RatingPercent (18249),
        /// valamint a meglévő xmp:Rating és MicrosoftPhoto:Rating XMP elemek frissítése.
        /// </summary>
        public static bool SetJpegRating(string fileName, int starRating)
        {
            // Writes the rating into the Exif Rating and RatingPercent tags and into the first XMP
            // APP1 packet, saving only if something changed. A starRating at or below 0 clears the
            // rating, and any value above 5 is treated as 5.
            DateTime originalCreationTimeUtc = File.GetCreationTimeUtc(fileName);
            DateTime originalLastWriteTimeUtc = File.GetLastWriteTimeUtc(fileName);
            DateTime originalLastAccessTimeUtc = File.GetLastAccessTimeUtc(fileName);
            FileAttributes originalAttributes = File.GetAttributes(fileName);

            try
            {
                var jpeg = ImageFile.FromFile(fileName) as JPEGFile;
                if (jpeg == null) return false;

                if (starRating <= 0)
                {
                    // 1. Reset Exif Rating (18246)
                    bool hasChanges = false;
                    // Iterates backwards so RemoveAt does not shift indices still to be visited.
                    // Every Rating and RatingPercent property is removed, not just the first.
                    for (int i = jpeg.Properties.Count - 1; i >= 0; i--)
                    {
                        var p = jpeg.Properties[i];
                        if (p.Tag == ExifTag.Rating || p.Tag == ExifTag.RatingPercent)
                        {
                            jpeg.Properties.RemoveAt(i);
                            hasChanges = true;
                        }
                    }

                    // 2. Reset XMP Rating
                    foreach (var sect in jpeg.Sections)
                    {
                        // The XMP packet is taken to be the first APP1 section whose header, read
                        // as UTF-8, contains the xap namespace URI. An APP1 section without that
                        // URI is skipped.
                        if (sect.Marker == JPEGMarker.APP1)
                        {
                            // The whole header is decoded as UTF-8 text here and written back the
                            // same way below.
                            string xmp = Encoding.UTF8.GetString(sect.Header);
                            if (xmp.IndexOf("http://ns.adobe.com/xap/1.0/", StringComparison.Ordinal) >= 0)
                            {
                                string ratingVal = GetXmpValue(xmp, "xmp:Rating");
                                string msRatingVal = GetXmpValue(xmp, "MicrosoftPhoto:Rating");

                                if (ratingVal != null)
                                {
                                    xmp = xmp.Replace("<xmp:Rating>" + ratingVal + "</xmp:Rating>", "");
                                    hasChanges = true;
                                }
                                if (msRatingVal != null)
                                {
                                    xmp = xmp.Replace("<MicrosoftPhoto:Rating>" + msRatingVal + "</MicrosoftPhoto:Rating>", "");
                                    hasChanges = true;
                                }
                                // The header is written back even when nothing was removed;
                                // hasChanges alone decides whether the file is saved.
                                sect.Header = Encoding.UTF8.GetBytes(xmp);
                                break;
                            }
                        }
                    }

                    // With nothing to clear there is no save, so the file is not rewritten.
                    if (!hasChanges) return true;

                    jpeg.Save(fileName);
                    return true;
                }

                if (starRating > 5) starRating = 5;
                // For example, starRating 7 is clamped to 5, giving r = 5 and pct = 99, and
                // starRating 3 gives r = 3 and pct = 50.
                ushort r = (ushort)starRating;

                ushort pct;
                switch (starRating)
                {
                    case 1: pct = 1; break;
                    case 2: pct = 25; break;
                    case 3: pct = 50; break;
                    case 4: pct = 75; break;
                    case 5: pct = 99; break;
                    // The default branch gives pct a value on every path; after the clamp above,
                    // starRating is already 1–5 here.
                    default: pct = 1; break;
                }

                bool ratingExists = false;
                bool pctExists = false;
                bool changed = false;

                // Existing properties are updated only when their value differs, and changed
                // records whether a write is needed. Convert.ToInt32 lets the stored value be
                // compared whatever its boxed numeric type.
                foreach (var p in jpeg.Properties)
                {
                    if (p.Tag == ExifTag.Rating)
                    {
                        if (Convert.ToInt32(p.Value) != r)
                        {
                            p.Value = r;
                            changed = true;
                        }
                        ratingExists = true;
                    }
                    else if (p.Tag == ExifTag.RatingPercent)
                    {
                        if (Convert.ToInt32(p.Value) != pct)
                        {
                            p.Value = pct;
                            changed = true;
                        }
                        pctExists = true;
                    }
                }

                // A missing tag is added, and adding one always counts as a change.
                if (!ratingExists)
                {
                    jpeg.Properties.Add(ExifTag.Rating, r);
                    changed = true;
                }

                if (!pctExists)
                {
                    jpeg.Properties.Add(ExifTag.RatingPercent, pct);
                    changed = true;
                }

                // XMP frissítése a JPG APP1 section-ben
                foreach (var sect in jpeg.Sections)
                {
                    if (sect.Marker == JPEGMarker.APP1)
                    {
                        string xmp = Encoding.UTF8.GetString(sect.Header);
                        if (xmp.IndexOf("http://ns.adobe.com/xap/1.0/", StringComparison.Ordinal) >= 0)
                        {
                            string ratingVal = GetXmpValue(xmp, "xmp:Rating");
                            string msRatingVal = GetXmpValue(xmp, "MicrosoftPhoto:Rating");

                            // Existing XMP rating elements are rewritten to match: xmp:Rating gets
                            // the star count and MicrosoftPhoto:Rating the percent. Elements not
                            // already present are not added, so a JPEG without XMP keeps only the
                            // Exif values.
                            if (ratingVal != null && ratingVal != r.ToString())
                            {
                                xmp = xmp.Replace("<xmp:Rating>" + ratingVal + "</xmp:Rating>", "<xmp:Rating>" + r + "</xmp:Rating>");
                                changed = true;
                            }
                            if (msRatingVal != null && msRatingVal != pct.ToString())
                            {
                                xmp = xmp.Replace("<MicrosoftPhoto:Rating>" + msRatingVal + "</MicrosoftPhoto:Rating>", "<MicrosoftPhoto:Rating>" + pct + "</MicrosoftPhoto:Rating>");
                                changed = true;
                            }
                            sect.Header = Encoding.UTF8.GetBytes(xmp);
                            break;
                        }
                    }
                }

                // An image that already carries exactly these values is not saved again.
                if (!changed) return true;

                jpeg.Save(fileName);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                File.SetCreationTimeUtc(fileName, originalCreationTimeUtc);
                File.SetLastWriteTimeUtc(fileName, originalLastWriteTimeUtc);
                File.SetLastAccessTimeUtc(fileName, originalLastAccessTimeUtc);
                File.SetAttributes(fileName, originalAttributes);
            }
        }

        /// <summary>
        /// WebP kedvenc beállítása: az XMP blokkba írt
        /// "TalneTor:Favorite" = 1 (vagy eltávolítása). EXIF rating
        /// nem íródik.
        /// </summary>
        private static bool SetWebPFavorite(string fileName, bool favorite)
        {
            // Sets or clears the favourite element in the WebP XMP packet. It uses the same
            // in-memory rebuild and time-restoring pattern as SetWebPRating.
            DateTime originalCreationTimeUtc = File.GetCreationTimeUtc(fileName);
            DateTime originalLastWriteTimeUtc = File.GetLastWriteTimeUtc(fileName);
            DateTime originalLastAccessTimeUtc = File.GetLastAccessTimeUtc(fileName);
            FileAttributes originalAttributes = File.GetAttributes(fileName);

            try
            {
                byte[] webpData = File.ReadAllBytes(fileName);
                byte[] xmpBytes = WebPMux.GetXmp(webpData);
                string xmp;

                if (xmpBytes != null && xmpBytes.Length > 0)
                {
                    xmp = Encoding.UTF8.GetString(xmpBytes);
                }
                else
                {
                    // With no XMP at all there is nothing to clear, so unfavouriting returns
                    // without touching the file.
                    if (!favorite)
                        return true;

                    // Builds a fresh packet whose single Description declares the favourite
                    // namespace and already holds the flag, then writes it and returns.
                    xmp = "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>" +
                          "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">" +
                          "<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">" +
                          "<rdf:Description xmlns:TalneTor=\"https://talnetor/windows-photo-galery/1.0/\">" +
                          "<TalneTor:Favorite>1</TalneTor:Favorite>" +
                          "</rdf:Description>" +
                          "</rdf:RDF></x:xmpmeta><?xpacket end=\"w\"?>";
                    byte[] freshXmpBytes = WebPMux.SetXmp(webpData, Encoding.UTF8.GetBytes(xmp));
                    File.WriteAllBytes(fileName, freshXmpBytes);
                    return true;
                }

                string existingFav = GetXmpValue(xmp, "TalneTor:Favorite");

                // Clearing removes every occurrence of the exact element text found. An absent or
                // empty element needs no write.
                if (!favorite)
                {
                    if (string.IsNullOrEmpty(existingFav))
                        return true;

                    string tag = "<TalneTor:Favorite>" + existingFav + "</TalneTor:Favorite>";
                    xmp = xmp.Replace(tag, "");
                    byte[] resetBytes = Encoding.UTF8.GetBytes(xmp);
                    byte[] resetData = WebPMux.SetXmp(webpData, resetBytes);
                    File.WriteAllBytes(fileName, resetData);
                    return true;
                }

                // The image is already marked as a favourite, so nothing is written.
                if (existingFav == "1")
                    return true;

                // The namespace is declared on the first Description start tag when the packet
                // declares it nowhere. A self-closing tag has its '/' removed first, so
                // <rdf:Description/> becomes an open start tag, and the branch below supplies the
                // missing closing tag.
                if (xmp.IndexOf("xmlns:TalneTor=", StringComparison.Ordinal) < 0)
                {
                    int descStart = xmp.IndexOf("<rdf:Description", StringComparison.Ordinal);
                    if (descStart < 0) return false;
                    int descTagEnd = xmp.IndexOf(">", descStart, StringComparison.Ordinal);
                    if (descTagEnd < 0) return false;

                    if (descTagEnd > 0 && xmp[descTagEnd - 1] == '/')
                    {
                        xmp = xmp.Remove(descTagEnd - 1, 1);
                        descTagEnd--;
                    }
                    xmp = xmp.Insert(descTagEnd, " xmlns:TalneTor=\"https://talnetor/windows-photo-galery/1.0/\"");
                }

                // When a closing Description tag exists, the flag is inserted just before the
                // first one.
                int descEnd = xmp.IndexOf("</rdf:Description>", StringComparison.Ordinal);
                if (descEnd < 0)
                {
                    int descStart = xmp.IndexOf("<rdf:Description", StringComparison.Ordinal);
                    int descTagEnd = xmp.IndexOf(">", descStart, StringComparison.Ordinal);
                    if (descTagEnd < 0) return false;
                    // With no closing tag, the element and a closing tag go right after the start
                    // tag's ">". For example, <rdf:Description/> ends as <rdf:Description
                    // xmlns:TalneTor="…"><TalneTor:Favorite>1</TalneTor:Favorite></rdf:Description>.
                    xmp = xmp.Insert(descTagEnd + 1, "<TalneTor:Favorite>1</TalneTor:Favorite></rdf:Description>");
                }
                else
                {
                    xmp = xmp.Insert(descEnd, "<TalneTor:Favorite>1</TalneTor:Favorite>");
                }

                // The rebuilt XMP is handed to WebPMux, and the returned buffer replaces the whole
                // file.
                byte[] newXmpBytes = Encoding.UTF8.GetBytes(xmp);
                byte[] newWebpData = WebPMux.SetXmp(webpData, newXmpBytes);
                File.WriteAllBytes(fileName, newWebpData);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Restores the captured times and attributes if the file still exists, covering
                // the early returns as well.
                if (File.Exists(fileName))
                {
                    File.SetCreationTimeUtc(fileName, originalCreationTimeUtc);
                    File.SetLastWriteTimeUtc(fileName, originalLastWriteTimeUtc);
                    File.SetLastAccessTimeUtc(fileName, originalLastAccessTimeUtc);
                    File.SetAttributes(fileName, originalAttributes);
                }
            }
        }

        /// <summary>
        /// Általános csillag értékelés beállítás: kiterjesztés alapján a megfelelő metaadat-útvonal.
        /// starRating = 1-5 (vagy 0 a törléshez).
        /// </summary>
        public static bool SetRating(string fileName, int starRating)
        {
            // Dispatches on the lowercased extension, and each format applies its own range
            // handling to starRating. Files that do not exist and unsupported extensions return
            // false without any write. HEIC/HEIF goes to HeicMetadata.SetRating.
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName)) return false;

            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            if (ext == ".png") return SetPngRating(fileName, starRating);
            if (ext == ".tif" || ext == ".tiff") return SetTiffRating(fileName, starRating);
            if (ext == ".jpg" || ext == ".jpeg") return SetJpegRating(fileName, starRating);
            if (ext == ".webp") return SetWebPRating(fileName, starRating);
            if (ext == ".heic" || ext == ".heif") return HeicMetadata.SetRating(fileName, starRating);
            return false;
        }

        /// <summary>
        /// Képkedvenc állapotának kiolvasása (0=nincs, 4=kedvenc; JPG esetén a natív Rating értéke).
        /// </summary>
        public static int GetImageRating(string fileName)
        {
            // For PNG, WebP, TIFF and HEIC, returns 4 for a favourite and 0 otherwise. For any
            // other file it returns the raw value of Exif tag 18246 read through WIC, so a JPEG
            // rated 2 gives 2. Any error returns 0.
            try
            {
                string ext = Path.GetExtension(fileName).ToLowerInvariant();

                // Kedvenc jelölés ezeknél a formátumoknál: binary flag
                if (ext == ".png")
                    return GetPngFavorite(fileName) ? 4 : 0;
                // WebP uses its own XMP flag, while TIFF and HEIC count as favourites when their
                // star rating is 4 or more; a TIFF rated 5 therefore also returns 4.
                if (ext == ".webp")
                    return GetWebPFavorite(fileName) ? 4 : 0;
                if (ext == ".tif" || ext == ".tiff")
                    return GetTiffFavorite(fileName) ? 4 : 0;
                if (ext == ".heic" || ext == ".heif")
                    return GetHeicFavorite(fileName) ? 4 : 0;

                // WIC-alapú: natív Windows rating lekérés
                using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // BitmapDecoder.Create picks the codec from the file's contents. The query
                    // path below starts at /app1, where a JPEG keeps its Exif IFD.
                    var decoder = BitmapDecoder.Create(fs,
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);

                    var frame = decoder.Frames[0];
                    var metadata = frame.Metadata as BitmapMetadata;
                    if (metadata == null) return 0;

                    var val = metadata.GetQuery("/app1/ifd/{ushort=18246}");
                    if (val != null)
                    {
                        // The stored number is returned as is. A rating of 0 and a missing tag
                        // both yield 0.
                        return Convert.ToInt32(val);
                    }
                }
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Kedvenc jelölés beállítása kiterjesztés alapján; JPG esetén
        /// Exif 18246/18249 és a meglévő XMP rating elemek írása.
        /// </summary>
        public static bool SetFavoriteMetadata(string fileName, bool favorite)
        {
            // Marks or unmarks a favourite per format. PNG and WebP use a dedicated flag, TIFF and
            // HEIC go through their rating setters with 4 or 1 stars, and JPEG gets Rating and
            // RatingPercent rewritten. Any exception returns false.
            try
            {
                string ext = Path.GetExtension(fileName).ToLowerInvariant();

                // PNG favorite uses /tEXt/{str=Favorite} — handled separately from rating
                if (ext == ".png")
                    return SetPngFavorite(fileName, favorite);

                if (ext == ".webp")
                    return SetWebPFavorite(fileName, favorite);

                if (ext == ".tif" || ext == ".tiff")
                    return SetTiffFavorite(fileName, favorite);

                if (ext == ".heic" || ext == ".heif")
                    return SetHeicFavorite(fileName, favorite);

                // JPG: XMP rating framework
                var jpeg = ImageFile.FromFile(fileName) as JPEGFile;
                if (jpeg == null) return false;

                // A favourite maps to 4 stars / 75 percent, and a non-favourite to 1 star / 5
                // percent, so this path never leaves a JPEG unrated.
                ushort ratingValue = (ushort)(favorite ? 4 : 1);
                ushort pctValue = (ushort)(favorite ? 75 : 5);

                bool ratingExists = false, pctExists = false;
                // Unlike SetJpegRating, every matching property is overwritten without comparing,
                // and the file is always saved.
                foreach (var p in jpeg.Properties)
                {
                    if (p.Tag == ExifTag.Rating)
                    {
                        p.Value = ratingValue;
                        ratingExists = true;
                    }
                    else if (p.Tag == ExifTag.RatingPercent)
                    {
                        p.Value = pctValue;
                        pctExists = true;
                    }
                }

                if (!ratingExists)
                    jpeg.Properties.Add(ExifTag.Rating, ratingValue);
                if (!pctExists)
                    jpeg.Properties.Add(ExifTag.RatingPercent, pctValue);

                // XMP frissítése a JPG APP1 section-ben
                foreach (var sect in jpeg.Sections)
                {
                    if (sect.Marker == JPEGMarker.APP1)
                    {
                        string xmp = Encoding.UTF8.GetString(sect.Header);
                        if (xmp.IndexOf("http://ns.adobe.com/xap/1.0/", StringComparison.Ordinal) >= 0)
                        {
                            string ratingVal = GetXmpValue(xmp, "xmp:Rating");
                            string msRatingVal = GetXmpValue(xmp, "MicrosoftPhoto:Rating");
                            // As in SetJpegRating, only XMP rating elements already present are
                            // rewritten.
                            if (ratingVal != null)
                                xmp = xmp.Replace("<xmp:Rating>" + ratingVal + "</xmp:Rating>", "<xmp:Rating>" + ratingValue + "</xmp:Rating>");
                            if (msRatingVal != null)
                                xmp = xmp.Replace("<MicrosoftPhoto:Rating>" + msRatingVal + "</MicrosoftPhoto:Rating>", "<MicrosoftPhoto:Rating>" + pctValue + "</MicrosoftPhoto:Rating>");
                            sect.Header = Encoding.UTF8.GetBytes(xmp);
                            break;
                        }
                    }
                }

                jpeg.Save(fileName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// PNG kedvenc olvasás — /tEXt/{str=Favorite}.
        /// </summary>
        private static bool GetPngFavorite(string fileName)
        {
            // Reads the Favorite text keyword of the first PNG frame. Only the text "1" counts as
            // a favourite.
            try
            {
                using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    if (decoder.Frames.Count == 0) return false;
                    var meta = decoder.Frames[0].Metadata as BitmapMetadata;
                    if (meta == null) return false;
                    var val = meta.GetQuery("/tEXt/{str=Favorite}");
                    if (val == null) return false;
                    return val.ToString() == "1";
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// PNG kedvenc írás — /tEXt/{str=Favorite} = 1 / remove.
        /// </summary>
        private static bool SetPngFavorite(string fileName, bool favorite)
        {
            // This side file name differs from SetPngRating's, so the two setters never share a
            // temporary path.
            string tempFile = fileName + ".tmp";

            DateTime originalCreationTimeUtc = File.GetCreationTimeUtc(fileName);
            DateTime originalLastWriteTimeUtc = File.GetLastWriteTimeUtc(fileName);
            DateTime originalLastAccessTimeUtc = File.GetLastAccessTimeUtc(fileName);
            FileAttributes originalAttributes = File.GetAttributes(fileName);

            try
            {
                BitmapFrame frame;
                using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    // Clones the frame's metadata so it can be edited, or starts from an empty PNG
                    // block. OnLoad keeps the frame usable after the stream closes at the end of
                    // this block.
                    BitmapMetadata meta = (decoder.Frames[0].Metadata != null)
                        ? decoder.Frames[0].Metadata.Clone() as BitmapMetadata
                        : new BitmapMetadata("png");

                    // A favourite writes the text "1". Unfavouriting removes the keyword and
                    // ignores the failure when it is absent.
                    if (favorite)
                        meta.SetQuery("/tEXt/{str=Favorite}", "1");
                    else
                    {
                        try { meta.RemoveQuery("/tEXt/{str=Favorite}"); }
                        catch { }
                    }

                    // Rebuilds the frame with the edited metadata, keeping thumbnail and colour
                    // contexts.
                    frame = BitmapFrame.Create(decoder.Frames[0], decoder.Frames[0].Thumbnail, meta, decoder.Frames[0].ColorContexts);
                }

                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(frame);
                    using (var outStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
                        encoder.Save(outStream);

                    // Between Delete and Move no file exists at the image path, which is why the
                    // finally block checks existence before restoring and the catch then keeps
                    // the side file.
                    File.Delete(fileName);
                    File.Move(tempFile, fileName);
                    return true;
                }
            }
            catch
            {
                // The side file is deleted only while the original still exists. If the failure
                // came after the original was deleted, the side file is kept as the only copy of
                // the image.
                if (File.Exists(tempFile) && File.Exists(fileName)) File.Delete(tempFile);
                return false;
            }
            finally
            {
                if (File.Exists(fileName))
                {
                    File.SetCreationTimeUtc(fileName, originalCreationTimeUtc);
                    File.SetLastWriteTimeUtc(fileName, originalLastWriteTimeUtc);
                    File.SetLastAccessTimeUtc(fileName, originalLastAccessTimeUtc);
                    File.SetAttributes(fileName, originalAttributes);
                }
            }
        }

        /// <summary>
        /// WebP rating olvasása az XMP packetből (xmp:Rating elem), 0-5 közé szorítva.
        /// </summary>
        private static int GetWebPRating(string fileName)
        {
            try
            {
                // Reads xmp:Rating from the WebP XMP packet and clamps it to 0–5; for example "7"
                // gives 5 and "-2" gives 0. A missing packet, a missing element or non-numeric
                // text gives 0.
                byte[] webpData = File.ReadAllBytes(fileName);
                byte[] xmpBytes = WebPMux.GetXmp(webpData);
                if (xmpBytes == null || xmpBytes.Length == 0) return 0;

                string xmp = Encoding.UTF8.GetString(xmpBytes);
                string value = GetXmpValue(xmp, "xmp:Rating");
                int rating;
                if (int.TryParse(value, out rating))
                {
                    if (rating < 0) return 0;
                    if (rating > 5) return 5;
                    return rating;
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>HEIC csillag értékelés kiolvasása (ifd/{ushort=18246}).</summary>
        private static int GetHeicRating(string fileName)
        {
            // Uses a content-detecting decoder and reads IFD tag 18246 from the first frame. Only
            // 1–5 counts; other values and errors give 0.
            try
            {
                using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var decoder = BitmapDecoder.Create(fs,
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);

                    if (decoder.Frames.Count == 0) return 0;
                    var meta = decoder.Frames[0].Metadata as BitmapMetadata;
                    if (meta == null) return 0;

                    var val = meta.GetQuery("/ifd/{ushort=18246}");
                    if (val != null)
                    {
                        int r = Convert.ToInt32(val);
                        if (r >= 1 && r <= 5) return r;
                    }
                }
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Opens the file for exclusive read/write, decodes the first frame and sets the two rating
        /// tags on a clone of its metadata. Returns true when these steps complete, and shows any
        /// exception in a message box before returning false.
        /// </summary>
        public static bool TestSetHeicRating(string fileName, int rating)
        {

            try
            {
                using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    // With BitmapCacheOption.None the decoder may read from the stream on demand,
                    // so all use of the frame stays inside the using block.
                    var decoder = BitmapDecoder.Create(fs,
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.None);

                    if (decoder.Frames.Count == 0) return false;
                    var currentFrame = decoder.Frames[0];
                    var inMeta = currentFrame.Metadata as BitmapMetadata;
                    if (inMeta == null) return false;

                    var meta = inMeta.Clone();
                    if (meta == null) return false;

                    meta.SetQuery("/ifd/{ushort=18246}", (ushort)rating);
                    meta.SetQuery("/ifd/{ushort=18249}", (ushort)25);
                }

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.GetType().Name + "\n\n" + ex.Message);
                return false;
            }
        }

        /// <summary>HEIC kedvenc kiolvasása (rating >= 4).</summary>
        private static bool GetHeicFavorite(string fileName) { return GetHeicRating(fileName) >= 4; }

        /// <summary>HEIC kedvenc beállítása.</summary>
        private static bool SetHeicFavorite(string fileName, bool favorite) { return HeicMetadata.SetRating(fileName, favorite ? 4 : 1); }

        /// <summary>
        /// JPEG GPS koordináták kiolvasása közvetlenül a WIC JpegBitmapDecoder metaadatcsomagjából.
        /// Fok/perc/másodperc (racionális) formátumot kezel.
        /// </summary>
        public static bool TryGetJpegGps(string fileName, out double latitude, out double longitude)
        {
            // The outputs start at 0 so they hold defined values on every false return.
            latitude = 0;
            longitude = 0;
            if (string.IsNullOrEmpty(fileName) || !System.IO.File.Exists(fileName))
                return false;

            string ext = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
            // Only .jpg and .jpeg are read; any other extension returns false without opening the
            // file.
            if (ext != ".jpg" && ext != ".jpeg")
                return false;

            try
            {
                using (var stream = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    var decoder = new System.Windows.Media.Imaging.JpegBitmapDecoder(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    var frame = decoder.Frames[0];
                    var meta = frame.Metadata as System.Windows.Media.Imaging.BitmapMetadata;
                    if (meta == null) return false;

                    // GPS tags 2 and 4 hold latitude and longitude as degree/minute/second
                    // rationals, and tags 1 and 3 hold their hemisphere letters. All four must be
                    // present.
                    var latObj = meta.GetQuery("/app1/ifd/gps/{ushort=2}");
                    var lonObj = meta.GetQuery("/app1/ifd/gps/{ushort=4}");
                    var latRefObj = meta.GetQuery("/app1/ifd/gps/{ushort=1}");
                    var lonRefObj = meta.GetQuery("/app1/ifd/gps/{ushort=3}");

                    if (latObj != null && lonObj != null && latRefObj != null && lonRefObj != null)
                    {
                        latitude = ConvertGpsCoordinate(latObj);
                        longitude = ConvertGpsCoordinate(lonObj);

                        // Reference letters may carry trailing NUL characters, which are trimmed
                        // before comparing. S and W negate the value, and any letter other than
                        // N/S or E/W rejects the position.
                        string lRef = latRefObj.ToString().Trim('\0');
                        string lnRef = lonRefObj.ToString().Trim('\0');

                        if (lRef.Equals("S", StringComparison.OrdinalIgnoreCase)) latitude = -latitude;
                        else if (!lRef.Equals("N", StringComparison.OrdinalIgnoreCase)) return false;

                        if (lnRef.Equals("W", StringComparison.OrdinalIgnoreCase)) longitude = -longitude;
                        else if (!lnRef.Equals("E", StringComparison.OrdinalIgnoreCase)) return false;

                        // Rejects NaN and out-of-range results; for example, a latitude of 95
                        // returns false. Exceptions thrown by the conversion helpers land in the
                        // catch and also give false.
                        return (!double.IsNaN(latitude) && !double.IsNaN(longitude) &&
                                latitude >= -90.0 && latitude <= 90.0 &&
                                longitude >= -180.0 && longitude <= 180.0);
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Expects exactly three packed rationals for degrees, minutes and seconds and sums them as
        /// decimal degrees. For example, 47°, 30' and 36" gives 47 + 30/60 + 36/3600 = 47.51.
        /// Negative parts, or minutes or seconds of 60 or more, throw FormatException.
        /// </summary>
        private static double ConvertGpsCoordinate(object value)
        {
            ulong[] parts = value as ulong[];
            if (parts == null || parts.Length != 3) throw new FormatException("Invalid GPS coordinate.");
            double degrees = DecodeGpsRational(parts[0]);
            double minutes = DecodeGpsRational(parts[1]);
            double seconds = DecodeGpsRational(parts[2]);
            if (degrees < 0 || minutes < 0 || minutes >= 60 || seconds < 0 || seconds >= 60)
                throw new FormatException("Invalid GPS coordinate.");
            return degrees + (minutes / 60.0) + (seconds / 3600.0);
        }

        /// <summary>
        /// Each rational is packed into one 64-bit value: the low 32 bits are taken as the
        /// numerator and the high 32 bits as the denominator. For example, numerator 3600 with
        /// denominator 100 decodes to 36.0. A zero denominator throws.
        /// </summary>
        private static double DecodeGpsRational(ulong value)
        {
            uint numerator = unchecked((uint)(value & 0xffffffffUL));
            uint denominator = unchecked((uint)(value >> 32));
            if (denominator == 0) throw new DivideByZeroException();
            return (double)numerator / denominator;
        }
    }
}
