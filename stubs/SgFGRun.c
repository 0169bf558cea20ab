/*
 * Stand-in for the camera driver SgFGRun.dll: a plain replacement for the device, so that
 * CamAPI's calls run on this machine. Built as libSgFGRun.so beside the assembly.
 * The cameras are the sub-folders, named by a number (the camera's sn), of the folder that
 * SGFG_CAMERAS names ("cameras" when unset); the files in a camera's folder, in name order,
 * are the pictures on its card, numbered from 0. 0 means done, -1 failed.
 */
#include <dirent.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAX_SCAN 5
#define MAX_STATE 64
#define NAME_LEN 64
#define HEAD_SIZE (8 + NAME_LEN)
#define CARD_SIZE 1000

/// <summary>
/// What the stand-in keeps of one camera while the process lives.
/// </summary>
typedef struct
{
    int used;
    int sn;
    int next_idx;
    int ready;
    int exp_speed;
    int iso;
    int msh_cnt;
    int host_link;
    char dev_ver[NAME_LEN];
} cam_state;

static char root[PATH_MAX] = "cameras";
static int debug_level;
static cam_state cams[MAX_STATE];

/// <summary>
/// Writes camera sn's folder into dir and gives its state, or NULL when it has no folder.
/// </summary>
static cam_state *find_cam(int sn, char *dir)
{
    struct stat st;
    int i;
    snprintf(dir, PATH_MAX, "%s/%d", root, sn);
    if (stat(dir, &st) != 0 || !S_ISDIR(st.st_mode))
    {
        return NULL;
    }
    for (i = 0; i < MAX_STATE && cams[i].used; i++)
    {
        if (cams[i].sn == sn)
        {
            return &cams[i];
        }
    }
    if (i == MAX_STATE)
    {
        return NULL;
    }
    cams[i].used = 1;
    cams[i].sn = sn;
    return &cams[i];
}

static int is_pic(const struct dirent *d)
{
    return d->d_name[0] != '.' && (d->d_type == DT_REG || d->d_type == DT_UNKNOWN);
}

static int is_cam(const struct dirent *d)
{
    return d->d_name[0] != '\0' && strspn(d->d_name, "0123456789") == strlen(d->d_name)
        && (d->d_type == DT_DIR || d->d_type == DT_UNKNOWN);
}

static int by_name(const struct dirent **a, const struct dirent **b)
{
    return strcmp((*a)->d_name, (*b)->d_name);
}

static int by_number(const void *a, const void *b)
{
    return *(const int *)a - *(const int *)b;
}

static void free_list(struct dirent **list, int n)
{
    while (n > 0)
    {
        free(list[--n]);
    }
    free(list);
}

/// <summary>
/// Gives the number of pictures in dir. When idx is one of them, path and name (if not NULL)
/// get that picture's; -1 when idx is out of range. idx -1 only counts.
/// </summary>
static int find_pic(const char *dir, int idx, char *path, char *name)
{
    struct dirent **list;
    int n = scandir(dir, &list, is_pic, by_name);
    if (n < 0)
    {
        return -1;
    }
    if (idx >= 0 && idx < n)
    {
        snprintf(path, PATH_MAX, "%s/%s", dir, list[idx]->d_name);
        if (name != NULL)
        {
            snprintf(name, NAME_LEN, "%s", list[idx]->d_name);
        }
    }
    free_list(list, n);
    return idx >= n || idx < -1 ? -1 : n;
}

/// <summary>
/// Reads the file at path into buf. *size is buf's length on the way in, the file's length on
/// the way out, and -1 when the file doesn't fit.
/// </summary>
static int read_pic(const char *path, char *buf, unsigned int *size)
{
    FILE *f = fopen(path, "rb");
    long len;
    if (f == NULL)
    {
        return -1;
    }
    fseek(f, 0, SEEK_END);
    len = ftell(f);
    rewind(f);
    if (len < 0 || (unsigned long)len > *size)
    {
        *size = (unsigned int)-1;
        fclose(f);
        return -1;
    }
    *size = (unsigned int)fread(buf, 1, (size_t)len, f);
    fclose(f);
    return *size == (unsigned long)len ? 0 : -1;
}

/// <summary>
/// Finds the next picture marked for transfer; path and name get its.
/// </summary>
static cam_state *next_pic(int sn, char *path, char *name)
{
    char dir[PATH_MAX];
    cam_state *cam = find_cam(sn, dir);
    if (cam == NULL || cam->ready <= 0 || find_pic(dir, cam->next_idx, path, name) < 0)
    {
        return NULL;
    }
    return cam;
}

static void put_u32(char *buf, unsigned int v)
{
    int i;
    for (i = 0; i < 4; i++)
    {
        buf[i] = (char)(v >> (8 * i));
    }
}

static unsigned int get_u32(const char *buf)
{
    const unsigned char *b = (const unsigned char *)buf;
    return b[0] | (b[1] << 8) | (b[2] << 16) | ((unsigned int)b[3] << 24);
}

int usb_cam_func_init(void)
{
    const char *env = getenv("SGFG_CAMERAS");
    snprintf(root, sizeof root, "%s", env != NULL ? env : "cameras");
    return 0;
}

int usb_cam_func_exit(void)
{
    return 0;
}

void usb_cam_set_debug_level(int level)
{
    debug_level = level;
}

int usb_cam_scan_devices(int *sn_array)
{
    struct dirent **list;
    int *found;
    int i;
    int n = scandir(root, &list, is_cam, NULL);
    if (n <= 0)
    {
        return 0;
    }
    found = malloc(sizeof(int) * n);
    for (i = 0; i < n; i++)
    {
        found[i] = atoi(list[i]->d_name);
    }
    qsort(found, n, sizeof(int), by_number);
    free_list(list, n);
    if (n > MAX_SCAN)
    {
        n = MAX_SCAN;
    }
    memcpy(sn_array, found, sizeof(int) * n);
    free(found);
    return n;
}

int usb_cam_get_liveview_frame(int sn, char *buf, unsigned int *size)
{
    char dir[PATH_MAX];
    char path[PATH_MAX];
    int n;
    if (find_cam(sn, dir) == NULL || (n = find_pic(dir, -1, NULL, NULL)) <= 0)
    {
        return -1;
    }
    find_pic(dir, n - 1, path, NULL);
    return read_pic(path, buf, size);
}

int usb_cam_get_img_data(int sn, char *buf, unsigned int *size, char *fn)
{
    char path[PATH_MAX];
    cam_state *cam = next_pic(sn, path, fn);
    if (cam == NULL || read_pic(path, buf, size) != 0)
    {
        return -1;
    }
    cam->next_idx++;
    cam->ready--;
    return 0;
}

int usb_cam_get_img_package(int sn, char *buf)
{
    char path[PATH_MAX];
    unsigned int size = UINT_MAX;
    cam_state *cam;
    memset(buf + 8, 0, NAME_LEN);
    cam = next_pic(sn, path, buf + 8);
    if (cam == NULL || read_pic(path, buf + HEAD_SIZE, &size) != 0)
    {
        return -1;
    }
    put_u32(buf, HEAD_SIZE);
    put_u32(buf + 4, size);
    cam->next_idx++;
    cam->ready--;
    return 0;
}

int usb_cam_parse_img_header(char *buf, unsigned int *head_size, unsigned int *img_size, char *fn)
{
    *head_size = get_u32(buf);
    *img_size = get_u32(buf + 4);
    snprintf(fn, NAME_LEN, "%.*s", NAME_LEN - 1, buf + 8);
    return 0;
}

int usb_cam_get_img_file(int sn, char *folder, char *fname)
{
    char path[PATH_MAX];
    char out_path[PATH_MAX];
    char chunk[4096];
    size_t n;
    int ok = 1;
    FILE *in;
    FILE *out;
    cam_state *cam = next_pic(sn, path, fname);
    if (cam == NULL)
    {
        return -1;
    }
    snprintf(out_path, sizeof out_path, "%s/%s", folder, fname);
    in = fopen(path, "rb");
    out = fopen(out_path, "wb");
    while (in != NULL && out != NULL && (n = fread(chunk, 1, sizeof chunk, in)) > 0)
    {
        ok = ok && fwrite(chunk, 1, n, out) == n;
    }
    ok = ok && in != NULL && out != NULL && !ferror(in);
    if (in != NULL)
    {
        fclose(in);
    }
    if (out != NULL)
    {
        ok = fclose(out) == 0 && ok;
    }
    if (!ok)
    {
        return -1;
    }
    cam->next_idx++;
    cam->ready--;
    return 0;
}

int usb_cam_get_img_cnt(int sn, int *img_cnt)
{
    char dir[PATH_MAX];
    if (find_cam(sn, dir) == NULL)
    {
        return -1;
    }
    *img_cnt = find_pic(dir, -1, NULL, NULL);
    return *img_cnt < 0 ? -1 : 0;
}

int usb_cam_get_free_pic_cnt(int sn, int *free_cnt)
{
    int img_cnt;
    if (usb_cam_get_img_cnt(sn, &img_cnt) != 0)
    {
        return -1;
    }
    *free_cnt = CARD_SIZE - img_cnt;
    return 0;
}

int usb_cam_get_img_ready(int sn, int *img_rdy)
{
    char dir[PATH_MAX];
    cam_state *cam = find_cam(sn, dir);
    if (cam == NULL)
    {
        return -1;
    }
    *img_rdy = cam->ready;
    return 0;
}

int usb_cam_set_exposure_param(int sn, int exp_speed, int iso)
{
    char dir[PATH_MAX];
    cam_state *cam = find_cam(sn, dir);
    if (cam == NULL)
    {
        return -1;
    }
    cam->exp_speed = exp_speed;
    cam->iso = iso;
    return 0;
}

int usb_cam_get_exposure_param(int sn, int *exp_speed, int *iso)
{
    char dir[PATH_MAX];
    cam_state *cam = find_cam(sn, dir);
    if (cam == NULL)
    {
        return -1;
    }
    *exp_speed = cam->exp_speed;
    *iso = cam->iso;
    return 0;
}

int usb_cam_set_shut_down(int sn)
{
    char dir[PATH_MAX];
    return find_cam(sn, dir) != NULL ? 0 : -1;
}

int usb_cam_set_capture(int sn)
{
    char dir[PATH_MAX];
    char path[PATH_MAX];
    FILE *f;
    int n;
    if (find_cam(sn, dir) == NULL)
    {
        return -1;
    }
    n = find_pic(dir, -1, NULL, NULL) + 1;
    do
    {
        snprintf(path, sizeof path, "%s/IMG_%04d.JPG", dir, n++);
    }
    while (access(path, F_OK) == 0);
    /* The placeholder is an empty file. */
    f = fopen(path, "wb");
    return f != NULL && fclose(f) == 0 ? 0 : -1;
}

int usb_cam_set_prepare_img(int sn, int param, int idx1, int idx2)
{
    char dir[PATH_MAX];
    cam_state *cam = find_cam(sn, dir);
    if (cam == NULL || idx1 < 0 || idx2 < idx1 || idx2 >= find_pic(dir, -1, NULL, NULL))
    {
        return -1;
    }
    cam->next_idx = idx1;
    cam->ready = idx2 - idx1 + 1;
    return 0;
}

int usb_cam_set_clean_img_idx_cnt(int sn, int start_idx, int img_cnt)
{
    char dir[PATH_MAX];
    char path[PATH_MAX];
    if (find_cam(sn, dir) == NULL || start_idx < 0 || img_cnt < 0
        || start_idx + img_cnt > find_pic(dir, -1, NULL, NULL))
    {
        return -1;
    }
    while (img_cnt-- > 0)
    {
        if (find_pic(dir, start_idx, path, NULL) < 0 || remove(path) != 0)
        {
            return -1;
        }
    }
    return 0;
}

int usb_cam_set_clean_img_all(int sn)
{
    char dir[PATH_MAX];
    int n;
    if (find_cam(sn, dir) == NULL || (n = find_pic(dir, -1, NULL, NULL)) < 0)
    {
        return -1;
    }
    return usb_cam_set_clean_img_idx_cnt(sn, 0, n);
}

int usb_cam_set_clean_img(int sn, int idx)
{
    return usb_cam_set_clean_img_idx_cnt(sn, idx, 1);
}

int usb_cam_set_format_card(int sn)
{
    return usb_cam_set_clean_img_all(sn);
}

int usb_cam_check_upgrade(int sn, char *path, char *file)
{
    char dir[PATH_MAX];
    char full[PATH_MAX];
    if (find_cam(sn, dir) == NULL)
    {
        return -1;
    }
    snprintf(full, sizeof full, "%s/%s", path, file);
    return access(full, F_OK) == 0 ? 0 : -1;
}

int usb_cam_system_upgrade(int sn, char *path, char *file)
{
    char dir[PATH_MAX];
    if (usb_cam_check_upgrade(sn, path, file) != 0)
    {
        return -1;
    }
    snprintf(find_cam(sn, dir)->dev_ver, NAME_LEN, "%s", file);
    return 0;
}

int usb_cam_get_dev_ver(int sn, char *dev_ver)
{
    char dir[PATH_MAX];
    cam_state *cam = find_cam(sn, dir);
    if (cam == NULL)
    {
        return -1;
    }
    snprintf(dev_ver, NAME_LEN, "%s", cam->dev_ver[0] ? cam->dev_ver : "1.0");
    return 0;
}

int usb_cam_get_model(int sn, char *cam_model)
{
    char dir[PATH_MAX];
    if (find_cam(sn, dir) == NULL)
    {
        return -1;
    }
    snprintf(cam_model, NAME_LEN, "SgFGRun stand-in");
    return 0;
}

int usb_cam_get_cam_type(int sn, int *type)
{
    char dir[PATH_MAX];
    if (find_cam(sn, dir) == NULL)
    {
        return -1;
    }
    *type = 0;
    return 0;
}

int usb_cam_set_reboot(int sn)
{
    return usb_cam_set_shut_down(sn);
}

int usb_cam_get_msh_cnt(int sn, int *cnt)
{
    char dir[PATH_MAX];
    cam_state *cam = find_cam(sn, dir);
    if (cam == NULL)
    {
        return -1;
    }
    *cnt = cam->msh_cnt;
    return 0;
}

int usb_cam_set_msh_cnt(int sn, int cnt)
{
    char dir[PATH_MAX];
    cam_state *cam = find_cam(sn, dir);
    if (cam == NULL)
    {
        return -1;
    }
    cam->msh_cnt = cnt;
    return 0;
}

int usb_cam_set_host_link(int sn, int link)
{
    char dir[PATH_MAX];
    cam_state *cam = find_cam(sn, dir);
    if (cam == NULL)
    {
        return -1;
    }
    cam->host_link = link;
    return 0;
}

int usb_cam_get_img_dir_info(int sn, int *cnt, int *img_dir_info)
{
    int img_cnt;
    if (usb_cam_get_img_cnt(sn, &img_cnt) != 0)
    {
        return -1;
    }
    *cnt = 1;
    img_dir_info[0] = img_cnt;
    return 0;
}

int usb_cam_get_log_file(int sn, char *fn)
{
    char cam_model[NAME_LEN];
    char dev_ver[NAME_LEN];
    int img_cnt;
    FILE *f;
    if (usb_cam_get_model(sn, cam_model) != 0 || usb_cam_get_dev_ver(sn, dev_ver) != 0
        || usb_cam_get_img_cnt(sn, &img_cnt) != 0 || (f = fopen(fn, "w")) == NULL)
    {
        return -1;
    }
    fprintf(f, "camera %d\nmodel %s\nversion %s\ndebug level %d\npictures %d\n",
        sn, cam_model, dev_ver, debug_level, img_cnt);
    return fclose(f) == 0 ? 0 : -1;
}
