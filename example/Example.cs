/*
 * Initialises the camera library and scans for cameras into an array sized by
 * SysCtrl.supported_cam_number. For each camera found, it prints the model, version and picture
 * counts, then saves every picture into a sub-folder named after the camera's serial. A single
 * prepare call covers all of a camera's pictures before they are fetched one by one. The library
 * is shut down at the end, including when no camera was found.
 */
using System;
using System.IO;
using System.Text;

namespace FlyCamAdmin.Example
{
    /// <summary>
    /// Lists the cameras and downloads their pictures into the folder given as the first
    /// argument ("download" when none is given), one sub-folder a camera.
    /// </summary>
    class Example
    {
        static void Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : "download";
            CamAPI.usb_cam_func_init();
            int[] sn_array = new int[SysCtrl.supported_cam_number];
            int cam_cnt = CamAPI.usb_cam_scan_devices(sn_array);
            // A zero or negative count only prints the message; the loop below then runs no times,
            // and usb_cam_func_exit still runs.
            if (cam_cnt <= 0)
            {
                Console.WriteLine("No camera found.");
            }
            for (int i = 0; i < cam_cnt; i++)
            {
                int sn = sn_array[i];
                byte[] cam_model = new byte[64];
                byte[] dev_ver = new byte[64];
                int img_cnt = 0;
                int free_cnt = 0;
                CamAPI.usb_cam_get_model(sn, cam_model);
                CamAPI.usb_cam_get_dev_ver(sn, dev_ver);
                CamAPI.usb_cam_get_img_cnt(sn, ref img_cnt);
                CamAPI.usb_cam_get_free_pic_cnt(sn, ref free_cnt);
                Console.WriteLine("Camera {0}: {1}, version {2}, {3} pictures, {4} free",
                    sn, Text(cam_model), Text(dev_ver), img_cnt, free_cnt);
                // Skipping here avoids creating an empty folder and a prepare call whose last
                // index would be -1.
                if (img_cnt == 0)
                {
                    continue;
                }

                string cam_folder = Path.Combine(folder, sn.ToString());
                Directory.CreateDirectory(cam_folder);
                // The range runs from index 0 to img_cnt - 1; for example, 3 pictures give 0 to 2.
                CamAPI.usb_cam_set_prepare_img(sn, 0, 0, img_cnt - 1);
                for (int j = 0; j < img_cnt; j++)
                {
                    byte[] fname = new byte[64];
                    // The folder goes to the driver as UTF-8 bytes ending in a NUL. A nonzero
                    // result stops this camera's remaining pictures, and the outer loop then moves
                    // on to the next camera.
                    if (CamAPI.usb_cam_get_img_file(sn, Encoding.UTF8.GetBytes(cam_folder + "\0"), fname) != 0)
                    {
                        Console.WriteLine("  picture {0} could not be saved", j);
                        break;
                    }
                    Console.WriteLine("  saved {0}", Path.Combine(cam_folder, Text(fname)));
                }
            }
            CamAPI.usb_cam_func_exit();
        }

        /// <summary>
        /// Reads a string that the driver wrote, up to its NUL.
        /// </summary>
        static string Text(byte[] buf)
        {
            // Only the bytes before the first zero are decoded as UTF-8.
            return Encoding.UTF8.GetString(buf, 0, Array.IndexOf(buf, (byte)0));
        }
    }
}
