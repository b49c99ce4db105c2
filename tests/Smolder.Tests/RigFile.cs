/*
 * Writes throwaway SMR2 rig files with random names into Game.Folder for tests that load rigs.
 * Every string is written as an int length followed by its raw ASCII characters.
 * BinaryWriter.Write(char[]) adds no length prefix of its own, which is why the count is written
 * first.
 */
using System;
using System.IO;
using System.Text;

namespace Solvavan.Smolder.Tests
{
    /// <summary>Writes SMR2 rigs for tests: each clip holds every bone at its own x offset, so the pose shows which clip drives it.</summary>
    internal static class RigFile
    {
        /// <summary>
        /// The order of this list sets each clip's x: idle 0.1, run 0.2, and so on up to 1.6 for
        /// special_run.
        /// </summary>
        internal static readonly string[] Clips = { "idle", "run", "fly", "fly_hover", "glide", "primary", "secondary", "special", "death", "stun",
            "primary_idle", "primary_run", "secondary_idle", "secondary_run", "special_idle", "special_run" };

        /// <summary>The x a bone takes in a clip, before the reader mirrors it.</summary>
        internal static float X(string clip) => 0.1f * (Array.IndexOf(Clips, clip) + 1);

        /// <summary>
        /// Without parents, bone i hangs from bone i - 1, so bone 0 gets -1 and the bones form a
        /// single chain.
        /// </summary>
        internal static string Write(string[] bones, int[] parents = null, int vertices = 3)
        {
            string path = Path.Combine(Game.Folder, Guid.NewGuid() + ".smr");
            using var writer = new BinaryWriter(File.Create(path), Encoding.ASCII);
            writer.Write("SMR2".ToCharArray());
            // The header counts are bones, vertices, the three triangle indices written below, and
            // the clip count.
            foreach (int count in new[] { bones.Length, vertices, 3, Clips.Length }) writer.Write(count);
            foreach (float value in new[] { -0.5f, 0f, -0.5f, 0.5f, 2f, 0.5f }) writer.Write(value);
            for (int i = 0; i < bones.Length; i++)
            {
                writer.Write(parents != null ? parents[i] : i - 1);
                writer.Write(bones[i].Length);
                writer.Write(bones[i].ToCharArray());
                Pose(writer, 0f, 0.5f);
                Pose(writer, 0f, 0f);
            }
            // Each vertex gets eight floats; only the first two vary, with i and i % 2.
            for (int i = 0; i < vertices; i++) foreach (float value in new[] { i, i % 2, 0f, 0f, 0f, 1f, 0f, 0f }) writer.Write(value);
            for (int i = 0; i < vertices * 4; i++) writer.Write(0);
            for (int i = 0; i < vertices; i++) foreach (float value in new[] { 1f, 0f, 0f, 0f }) writer.Write(value);
            // A single triangle is written; with the default three vertices its indices are 0, 1,
            // 2.
            foreach (int index in new[] { 0, vertices - 2, vertices - 1 }) writer.Write(index);
            foreach (string clip in Clips)
            {
                writer.Write(clip.Length);
                writer.Write(clip.ToCharArray());
                writer.Write(1f);
                writer.Write(2);
                // Both frames give every bone the same pose, so the pose is constant through each
                // clip.
                for (int frame = 0; frame < 2; frame++) foreach (string _ in bones) Pose(writer, X(clip), 0.5f);
            }
            return path;
        }

        static void Pose(BinaryWriter writer, float x, float y)
        {
            // Each pose is ten floats; only x and y vary between calls.
            foreach (float value in new[] { x, y, 0f, 1f, 1f, 1f, 0f, 0f, 0f, 1f }) writer.Write(value);
        }
    }
}
