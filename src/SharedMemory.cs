/*
 * Attaches to a named memory-mapped region created elsewhere and moves one struct of type T in and
 * out of it, starting at offset 0. Open must succeed before Read or Write do anything; until then
 * both return false. Each transfer goes through a temporary unmanaged buffer so the bytes follow
 * T's marshaled layout. Close, or the finalizer, releases the view and then the mapping.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace pvkioskcore
{
    /// <summary>
    /// 共有メモリ操作
    /// </summary>
    /// <typeparam name="T">構造体</typeparam>
    class SharedMemory<T> where T : struct
    {
        /// <summary>
        /// Both stay null until Open succeeds; Read and Write test only the accessor.
        /// </summary>
        MemoryMappedFile mmf;
        MemoryMappedViewAccessor mmva;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SharedMemory()
        {
        }

        /// <summary>
        /// デストラクタ
        /// </summary>
        ~SharedMemory()
        {
            Close();
        }

        /// <summary>
        /// 記憶域を開く
        /// </summary>
        /// <param name="sharedMemoryName">共有メモリ名</param>
        /// <returns>結果</returns>
        public bool Open(string sharedMemoryName)
        {
            if (sharedMemoryName == null)
            {
                throw new ArgumentNullException("sharedMemoryName");
            }

            try
            {
                // OpenExisting only attaches to an existing mapping and never creates one, so the
                // other side must set it up first.
                mmf = MemoryMappedFile.OpenExisting(sharedMemoryName);
                mmva = mmf.CreateViewAccessor();
            }
            catch (Exception e) when (e is FileNotFoundException || e is UnauthorizedAccessException)
            {
                // A missing name or denied access gives false; any other exception reaches the
                // caller.
                return false;
            }

            return true;
        }

        /// <summary>
        /// 記憶域を閉じる
        /// </summary>
        public void Close()
        {
            // The null checks let Close run before Open or after a failed Open; the view goes
            // before the mapping it belongs to.
            mmva?.Dispose();
            mmf?.Dispose();
        }

        /// <summary>
        /// 読み取り
        /// </summary>
        /// <param name="structure">構造体</param>
        /// <returns>結果</returns>
        public bool Read(ref T structure)
        {
            if (mmva == null)
            {
                return false;
            }

            // Marshal.SizeOf gives the unmanaged size, e.g. an int plus a 16-byte ByValArray gives
            // 20 bytes.
            int size = Marshal.SizeOf(typeof(T));
            byte[] bytes = new byte[size];

            IntPtr buffer = Marshal.AllocCoTaskMem(size);
            // The raw bytes are copied to unmanaged memory so PtrToStructure can apply T's
            // marshaled layout.
            mmva.ReadArray<byte>(0, bytes, 0, size);
            Marshal.Copy(bytes, 0, buffer, size);
            structure = Marshal.PtrToStructure<T>(buffer);
            Marshal.FreeCoTaskMem(buffer);

            return true;
        }

        /// <summary>
        /// 書き込み
        /// </summary>
        /// <param name="structure">構造体</param>
        /// <returns>結果</returns>
        public bool Write(T structure)
        {
            if (mmva == null)
            {
                return false;
            }

            int size = Marshal.SizeOf(typeof(T));
            byte[] bytes = new byte[size];

            // 一時的なアンマネージドメモリを確保
            IntPtr ptr = Marshal.AllocCoTaskMem(size);

            // マネージドデータをアンマネージドメモリへコピー
            Marshal.StructureToPtr(structure, ptr, false);

            // バッファへセット
            Marshal.Copy(ptr, bytes, 0, size);

            // アンマネージトメモリを解放
            Marshal.FreeCoTaskMem(ptr);

            // 記憶域へ書き込み
            mmva.WriteArray(0, bytes, 0, size);
            // Flush pushes the written bytes through to the shared mapping.
            mmva.Flush();

            return true;
        }
    }
}
