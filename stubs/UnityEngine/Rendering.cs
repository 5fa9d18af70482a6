// Part of the stand-in for the Unity engine (not Unity): GPU readback (completes on the next frame with the blank
// frame), graphics enums, NativeArray and SystemInfo.
using System;
using UnityEngine;
using Unity.Collections;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4, B8G8R8A8_UNorm = 88, B8G8R8A8_SRGB = 92 }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }

    public struct AsyncGPUReadbackRequest
    {
        internal sealed class State
        {
            public bool done;
            public bool hasError;
            public byte[] data;
        }

        internal State m_State;

        public bool done { get { return m_State != null && m_State.done; } }
        public bool hasError { get { return m_State == null || m_State.hasError; } }
        public int width { get; internal set; }
        public int height { get; internal set; }

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (m_State == null || !m_State.done || m_State.hasError) throw new InvalidOperationException("Cannot access the data as it is not available");
            return NativeArray<T>.FromBytes(m_State.data);
        }
    }

    public static class AsyncGPUReadback
    {
        /// <summary>
        /// mipIndex is ignored, and only RGBA32 and ARGB32 are converted, with any other format
        /// setting hasError; Unity reads the chosen mip level and supports more formats.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            AsyncGPUReadbackRequest request = new AsyncGPUReadbackRequest { m_State = new AsyncGPUReadbackRequest.State(), width = src.width, height = src.height };
            AsyncGPUReadbackRequest.State state = request.m_State;
            RenderTexture rt = src as RenderTexture;
            Texture2D t2d = src as Texture2D;
            new AsyncOperation(() =>
            {
                Color32[] pixels = rt != null ? rt.m_Pixels : t2d != null ? t2d.RawPixels : null;
                if (pixels == null || (dstFormat != TextureFormat.RGBA32 && dstFormat != TextureFormat.ARGB32)) state.hasError = true;
                else
                {
                    byte[] bytes = new byte[pixels.Length * 4];
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        Color32 c = pixels[i];
                        if (dstFormat == TextureFormat.RGBA32) { bytes[i * 4] = c.r; bytes[i * 4 + 1] = c.g; bytes[i * 4 + 2] = c.b; bytes[i * 4 + 3] = c.a; }
                        else { bytes[i * 4] = c.a; bytes[i * 4 + 1] = c.r; bytes[i * 4 + 2] = c.g; bytes[i * 4 + 3] = c.b; }
                    }
                    state.data = bytes;
                }
                state.done = true;
                if (callback != null) callback(request);
            });
            return request;
        }
    }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        /// <summary>
        /// These three values are fixed here, while Unity reports them for the graphics device in
        /// use.
        /// </summary>
        public static bool supportsAsyncGPUReadback { get { return true; } }
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType { get { return UnityEngine.Rendering.GraphicsDeviceType.Null; } }
        public static bool graphicsUVStartsAtTop { get { return false; } }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] m_Buffer;

        internal static NativeArray<T> FromBytes(byte[] bytes)
        {
            NativeArray<T> result = new NativeArray<T>();
            if (typeof(T) == typeof(byte)) { result.m_Buffer = (T[])(object)bytes.Clone(); return result; }
            int size = System.Runtime.InteropServices.Marshal.SizeOf<T>();
            T[] buffer = new T[bytes.Length / size];
            Buffer.BlockCopy(bytes, 0, buffer, 0, buffer.Length * size);
            result.m_Buffer = buffer;
            return result;
        }

        public int Length { get { return m_Buffer == null ? 0 : m_Buffer.Length; } }
        public T this[int index] { get { return m_Buffer[index]; } set { m_Buffer[index] = value; } }
        /// <summary>
        /// Unity throws when the array's length differs from Length; here a longer array takes the
        /// copy without error.
        /// </summary>
        public void CopyTo(T[] array) { Array.Copy(m_Buffer, array, Length); }
        /// <summary>
        /// Only the managed buffer is dropped here; Unity's NativeArray frees native memory.
        /// </summary>
        public void Dispose() { m_Buffer = null; }
    }
}
