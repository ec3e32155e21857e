/*
 * Static helpers that move byte arrays to and from files and find an entry by key in a list of
 * library or tool records. File errors and lookup errors are caught and reported as false, null or
 * -1 instead of exceptions.
 */
namespace IXVOTEC.MSRP.MSRPExtendLibManage
{
    using System;
    using System.Collections;
    using System.IO;

    internal class CommonFunUtil
    {
        /// <summary>
        /// Replaces any existing file at FileName with the given bytes. It returns false if
        /// deleting, creating or writing fails, and the file may then already exist empty.
        /// </summary>
        internal static bool BlodToFile(byte[] FileContents, string FileName)
        {
            try
            {
                if (File.Exists(FileName))
                {
                    File.Delete(FileName);
                }
                using (FileStream output = File.Create(FileName))
                {
                    BinaryWriter writer = new BinaryWriter(output);
                    writer.Write(FileContents);
                    writer.Close();
                    output.Close();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a whole file into a byte array, or returns null on any failure.
        /// </summary>
        internal static byte[] FileToBlod(string FilePath)
        {
            try
            {
                // A missing file throws here, before the File.Exists check, so the catch block
                // returns null.
                using (FileStream input = new FileStream(FilePath, FileMode.Open, FileAccess.Read))
                {
                    BinaryReader reader = new BinaryReader(input);
                    if (!File.Exists(FilePath))
                    {
                        return null;
                    }
                    // A file longer than int.MaxValue bytes makes Convert.ToInt32 throw
                    // OverflowException, which also yields null.
                    byte[] buffer = reader.ReadBytes(Convert.ToInt32(input.Length));
                    reader.Close();
                    input.Close();
                    return buffer;
                }
            }
            catch
            {
                return null;
            }
        }

        internal static string FillLenStr(ref string strSrc, ref short nStrLen)
        {
            return "";
        }

        internal static int GetNumericLen(ref string strSrc)
        {
            return 0;
        }

        internal static bool IsASubStr(ref string strSource, string strSub)
        {
            return false;
        }

        /// <summary>
        /// Linear search that returns the index of the first match, or -1. IsLib chooses whether
        /// items are read as ExtendLibInfo by LibName or as ExtendToolInfo by ClassName. For
        /// libraries named "A" and "B", key "B" gives 1. An item of the other type, or a null list,
        /// throws and gives -1.
        /// </summary>
        internal static int IsCollectionExistsKey(ArrayList pCol, string strKey, bool IsLib)
        {
            try
            {
                for (int i = 0; i < pCol.Count; i++)
                {
                    object item = pCol[i];
                    if (IsLib)
                    {
                        if (((ExtendLibInfo)item).LibName == strKey)
                        {
                            return i;
                        }
                    }
                    else if (((ExtendToolInfo)item).ClassName == strKey)
                    {
                        return i;
                    }
                }
                return -1;
            }
            catch
            {
                return -1;
            }
        }

        internal static string LeftStr(ref string strSrc, ref object strSub)
        {
            return "";
        }
    }
}
