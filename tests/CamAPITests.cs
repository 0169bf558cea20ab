/*
 * Builds a temporary folder tree in which each numbered sub-folder holds JPG files, and points
 * SGFG_CAMERAS at it. It then checks that CamAPI reports each sub-folder as a camera with that
 * number as its serial. It also checks that the prepared pictures come back in name order through
 * both the raw-data call and the package-plus-header calls. The finally block removes the tree
 * whatever the outcome.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace FlyCamAdmin.Tests
{
    public class CamAPITests
    {
        private static string Text(byte[] buf)
        {
            return Encoding.UTF8.GetString(buf, 0, Array.IndexOf(buf, (byte)0));
        }

        /// <summary>
        /// Scans two cameras made as folders, then takes one picture through get_img_data and
        /// the next through get_img_package and parse_img_header.
        /// </summary>
        [Fact]
        public void ScansCamerasAndHandsOverTheirPictures()
        {
            // A random name keeps separate runs from sharing or deleting each other's folders.
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            byte[] first = Encoding.ASCII.GetBytes("first picture");
            byte[] second = new byte[] { 0xFF, 0xD8, 0x00, 0x01, 0xFF, 0xD9 };
            Directory.CreateDirectory(Path.Combine(root, "12"));
            Directory.CreateDirectory(Path.Combine(root, "7"));
            File.WriteAllBytes(Path.Combine(root, "12", "A.JPG"), first);
            File.WriteAllBytes(Path.Combine(root, "12", "B.JPG"), second);
            File.WriteAllBytes(Path.Combine(root, "7", "C.JPG"), second);
            // The variable is set before usb_cam_func_init, so it is in place when the library
            // starts. It applies to the whole process.
            Environment.SetEnvironmentVariable("SGFG_CAMERAS", root);
            try
            {
                Assert.Equal(0, CamAPI.usb_cam_func_init());
                int[] sn_array = new int[SysCtrl.supported_cam_number];
                Assert.Equal(2, CamAPI.usb_cam_scan_devices(sn_array));
                // The serials are expected in ascending order, even though folder "12" was created
                // before "7".
                Assert.Equal(new[] { 7, 12 }, new[] { sn_array[0], sn_array[1] });

                // This prepares pictures 0 to 1 of camera 12, which are A.JPG and B.JPG.
                Assert.Equal(0, CamAPI.usb_cam_set_prepare_img(12, 0, 0, 1));
                byte[] buf = new byte[64];
                byte[] fn = new byte[64];
                // The size goes in as the buffer's capacity of 64 and comes back as the byte
                // count, 13 for "first picture".
                uint size = (uint)buf.Length;
                Assert.Equal(0, CamAPI.usb_cam_get_img_data(12, buf, ref size, fn));
                Assert.Equal(first, buf.Take((int)size).ToArray());
                Assert.Equal("A.JPG", Text(fn));

                byte[] package = new byte[1024];
                uint head_size = 0;
                uint img_size = 0;
                // The second picture comes as a package, and its image size of 6 bytes is read
                // back out of the header.
                Assert.Equal(0, CamAPI.usb_cam_get_img_package(12, package));
                Assert.Equal(0, CamAPI.usb_cam_parse_img_header(package, ref head_size, ref img_size, fn));
                Assert.Equal((uint)second.Length, img_size);
                Assert.Equal("B.JPG", Text(fn));
                Assert.Equal(0, CamAPI.usb_cam_func_exit());
            }
            finally
            {
                // The recursive delete runs even when an assertion fails.
                Directory.Delete(root, true);
            }
        }
    }
}
