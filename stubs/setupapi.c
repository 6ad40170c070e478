/* Stand-in for the Windows setupapi.dll and cfgmgr32.dll device functions the programs call
   (SetupDiGetClassDevs, SetupDiEnumDeviceInfo, SetupDiGetDeviceInstanceId,
   SetupDiGetDeviceRegistryProperty, SetupDiDestroyDeviceInfoList, CM_Get_Parent,
   CM_Get_Device_ID, CM_Get_DevNode_Status). It lists this machine's USB and PCI devices from
   /sys, plus stand-in devices from the file named by WIN_STUB_DEVICES, one a line:
   INSTANCE_ID|SERVICE|PARENT_INSTANCE_ID|PROBLEM|DESCRIPTION. Built as libsetupapi.so and
   libcfgmgr32.so. */
#include <ctype.h>
#include <errno.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { char id[256], service[128], parent[256], desc[256]; unsigned problem; } Device;
typedef struct { uint32_t size; uint8_t cls[16]; uint32_t devinst; void *reserved; } DevInfo;
typedef struct { int count; Device *items; } Set;

static void readText(const char *path, char *out, size_t size) {
  out[0] = 0;
  FILE *f = fopen(path, "r");
  if (!f) return;
  if (fgets(out, (int)size, f)) out[strcspn(out, "\r\n")] = 0;
  fclose(f);
}

static void driverOf(const char *dir, char *out, size_t size) {
  char link[600], target[512];
  snprintf(link, sizeof link, "%s/driver", dir);
  ssize_t n = readlink(link, target, sizeof target - 1);
  out[0] = 0;
  if (n > 0) { target[n] = 0; snprintf(out, size, "%s", strrchr(target, '/') ? strrchr(target, '/') + 1 : target); }
}

static void add(Set *set, Device *d) {
  set->items = realloc(set->items, sizeof(Device) * (set->count + 1));
  set->items[set->count++] = *d;
}

static void scanUsb(Set *set) {
  DIR *dir = opendir("/sys/bus/usb/devices");
  struct dirent *e;
  if (!dir) return;
  while ((e = readdir(dir))) {
    char base[400], file[500], vid[16], pid[16], serial[128];
    if (e->d_name[0] == '.' || strchr(e->d_name, ':')) continue;
    snprintf(base, sizeof base, "/sys/bus/usb/devices/%s", e->d_name);
    snprintf(file, sizeof file, "%s/idVendor", base); readText(file, vid, sizeof vid);
    snprintf(file, sizeof file, "%s/idProduct", base); readText(file, pid, sizeof pid);
    if (!vid[0]) continue;
    snprintf(file, sizeof file, "%s/serial", base); readText(file, serial, sizeof serial);
    Device d; memset(&d, 0, sizeof d);
    snprintf(d.id, sizeof d.id, "USB\\VID_%s&PID_%s\\%s", vid, pid, serial[0] ? serial : e->d_name);
    for (char *c = d.id; *c; c++) *c = (char)toupper((unsigned char)*c);
    snprintf(file, sizeof file, "%s/product", base); readText(file, d.desc, sizeof d.desc);
    snprintf(file, sizeof file, "%s/%s:1.0", base, e->d_name); driverOf(file, d.service, sizeof d.service);
    if (!d.service[0]) driverOf(base, d.service, sizeof d.service);
    add(set, &d);
  }
  closedir(dir);
}

static void scanPci(Set *set) {
  DIR *dir = opendir("/sys/bus/pci/devices");
  struct dirent *e;
  if (!dir) return;
  while ((e = readdir(dir))) {
    char base[400], file[500], ven[16], dev[16], sven[16], sdev[16], cls[16];
    if (e->d_name[0] == '.') continue;
    snprintf(base, sizeof base, "/sys/bus/pci/devices/%s", e->d_name);
    snprintf(file, sizeof file, "%s/vendor", base); readText(file, ven, sizeof ven);
    snprintf(file, sizeof file, "%s/device", base); readText(file, dev, sizeof dev);
    snprintf(file, sizeof file, "%s/subsystem_vendor", base); readText(file, sven, sizeof sven);
    snprintf(file, sizeof file, "%s/subsystem_device", base); readText(file, sdev, sizeof sdev);
    snprintf(file, sizeof file, "%s/class", base); readText(file, cls, sizeof cls);
    if (strlen(ven) < 6 || strlen(dev) < 6) continue;
    Device d; memset(&d, 0, sizeof d);
    snprintf(d.id, sizeof d.id, "PCI\\VEN_%s&DEV_%s&SUBSYS_%s%s\\%s", ven + 2, dev + 2, strlen(sdev) > 2 ? sdev + 2 : "0000", strlen(sven) > 2 ? sven + 2 : "0000", e->d_name);
    for (char *c = d.id; *c; c++) *c = (char)toupper((unsigned char)*c);
    snprintf(d.desc, sizeof d.desc, "PCI 设备 (类 %s)", cls);
    driverOf(base, d.service, sizeof d.service);
    add(set, &d);
  }
  closedir(dir);
}

static void scanFile(Set *set) {
  const char *path = getenv("WIN_STUB_DEVICES");
  char line[1200];
  FILE *f = path ? fopen(path, "r") : NULL;
  if (!f) return;
  while (fgets(line, sizeof line, f)) {
    line[strcspn(line, "\r\n")] = 0;
    if (!line[0] || line[0] == '#') continue;
    Device d; memset(&d, 0, sizeof d);
    char *field[5] = { 0 }, *p = line;
    for (int i = 0; i < 5 && p; i++) { field[i] = p; p = strchr(p, '|'); if (p) *p++ = 0; }
    snprintf(d.id, sizeof d.id, "%s", field[0]);
    if (field[1]) snprintf(d.service, sizeof d.service, "%s", field[1]);
    if (field[2]) snprintf(d.parent, sizeof d.parent, "%s", field[2]);
    if (field[3]) d.problem = (unsigned)strtoul(field[3], NULL, 10);
    if (field[4]) snprintf(d.desc, sizeof d.desc, "%s", field[4]);
    add(set, &d);
  }
  fclose(f);
}

/* A device's number (DevInst) is a hash of its instance id, so every copy of this library, and
   every later call, finds the device again, with its current state, by scanning anew. */
static uint32_t devinst(const char *id) {
  uint32_t h = 2166136261u;
  for (; *id; id++) h = (h ^ (uint32_t)toupper((unsigned char)*id)) * 16777619u;
  return (h & 0x7fffffff) | 1;
}

static Device parents[64]; static int parentCount;

static int lookup(uint32_t node, Device *out) {
  Set all = { 0, NULL };
  int found = 0;
  scanUsb(&all); scanPci(&all); scanFile(&all);
  for (int i = 0; i < all.count && !found; i++) if (devinst(all.items[i].id) == node) { *out = all.items[i]; found = 1; }
  for (int i = 0; i < parentCount && !found; i++) if (devinst(parents[i].id) == node) { *out = parents[i]; found = 1; }
  free(all.items);
  return found;
}

static Device *inSet(Set *set, DevInfo *info) {
  for (int i = 0; set && i < set->count; i++) if (devinst(set->items[i].id) == info->devinst) return &set->items[i];
  return NULL;
}

static int startsWith(const char *id, const uint16_t *enumerator) {
  if (!enumerator) return 1;
  size_t i = 0;
  for (; enumerator[i]; i++) if (toupper((unsigned char)id[i]) != toupper(enumerator[i]) || !id[i]) return 0;
  return id[i] == '\\';
}

static int utf16(const char *text, uint16_t *out, uint32_t chars) {
  /* Decodes UTF-8 into UTF-16; returns the characters needed with the terminator. */
  uint32_t n = 0;
  for (const unsigned char *s = (const unsigned char *)text; *s;) {
    uint32_t c = *s++;
    if (c >= 0xf0) { c = (c & 7) << 18 | (s[0] & 63) << 12 | (s[1] & 63) << 6 | (s[2] & 63); s += 3; }
    else if (c >= 0xe0) { c = (c & 15) << 12 | (s[0] & 63) << 6 | (s[1] & 63); s += 2; }
    else if (c >= 0xc0) { c = (c & 31) << 6 | (s[0] & 63); s += 1; }
    if (c >= 0x10000) { if (out && n + 1 < chars) { out[n] = (uint16_t)(0xd800 + ((c - 0x10000) >> 10)); out[n + 1] = (uint16_t)(0xdc00 + ((c - 0x10000) & 0x3ff)); } n += 2; }
    else { if (out && n < chars) out[n] = (uint16_t)c; n++; }
  }
  if (out && chars) out[n < chars ? n : chars - 1] = 0;
  return (int)n + 1;
}

void *SetupDiGetClassDevsW(void *guid, const uint16_t *enumerator, void *parent, uint32_t flags) {
  Set all = { 0, NULL }, *set = calloc(1, sizeof(Set));
  scanUsb(&all); scanPci(&all); scanFile(&all);
  for (int i = 0; i < all.count; i++) if (startsWith(all.items[i].id, enumerator)) add(set, &all.items[i]);
  free(all.items);
  return set;
}
void *SetupDiGetClassDevs(void *g, const uint16_t *e, void *p, uint32_t f) { return SetupDiGetClassDevsW(g, e, p, f); }

int SetupDiEnumDeviceInfo(Set *set, uint32_t index, DevInfo *info) {
  if (!set || index >= (uint32_t)set->count) { errno = 259; return 0; } /* ERROR_NO_MORE_ITEMS */
  info->devinst = devinst(set->items[index].id);
  return 1;
}

int SetupDiGetDeviceInstanceIdW(Set *set, DevInfo *info, uint16_t *buffer, uint32_t size, uint32_t *need) {
  Device *d = inSet(set, info);
  if (!d) return 0;
  int n = utf16(d->id, NULL, 0);
  if (need) *need = (uint32_t)n;
  if ((uint32_t)n > size) return 0;
  utf16(d->id, buffer, size);
  return 1;
}
int SetupDiGetDeviceInstanceId(Set *s, DevInfo *i, uint16_t *b, uint32_t z, uint32_t *n) { return SetupDiGetDeviceInstanceIdW(s, i, b, z, n); }

/* SPDRP_DEVICEDESC (0), SPDRP_SERVICE (4) and SPDRP_FRIENDLYNAME (12), as REG_SZ. */
int SetupDiGetDeviceRegistryPropertyW(Set *set, DevInfo *info, uint32_t property, uint32_t *type, uint8_t *buffer, uint32_t size, uint32_t *need) {
  Device *d = inSet(set, info);
  if (!d) return 0;
  const char *value = property == 0 ? d->desc : property == 4 ? d->service : property == 12 ? d->desc : "";
  if (!value[0]) return 0;
  int bytes = utf16(value, NULL, 0) * 2;
  if (type) *type = 1;
  if (need) *need = (uint32_t)bytes;
  if ((uint32_t)bytes > size) return 0;
  utf16(value, (uint16_t *)buffer, size / 2);
  return 1;
}
int SetupDiGetDeviceRegistryProperty(Set *s, DevInfo *i, uint32_t p, uint32_t *t, uint8_t *b, uint32_t z, uint32_t *n) { return SetupDiGetDeviceRegistryPropertyW(s, i, p, t, b, z, n); }

int SetupDiDestroyDeviceInfoList(Set *set) { if (set) { free(set->items); free(set); } return 1; }

uint32_t CM_Get_Parent(uint32_t *parent, uint32_t node, uint32_t flags) {
  Device d, p;
  if (!lookup(node, &d) || !d.parent[0]) return 0x0D; /* CR_NO_SUCH_DEVNODE */
  *parent = devinst(d.parent);
  if (!lookup(*parent, &p) && parentCount < 64) { memset(&parents[parentCount], 0, sizeof(Device)); snprintf(parents[parentCount++].id, sizeof p.id, "%s", d.parent); }
  return 0;
}

uint32_t CM_Get_Device_IDW(uint32_t node, uint16_t *buffer, uint32_t chars, uint32_t flags) {
  Device d;
  if (!lookup(node, &d)) return 0x0D;
  if ((uint32_t)utf16(d.id, NULL, 0) > chars) return 0x1A; /* CR_BUFFER_SMALL */
  utf16(d.id, buffer, chars);
  return 0;
}
uint32_t CM_Get_Device_ID(uint32_t n, uint16_t *b, uint32_t c, uint32_t f) { return CM_Get_Device_IDW(n, b, c, f); }

/* DN_STARTED (0x8) when a driver has the device, DN_HAS_PROBLEM (0x400) with its problem code. */
uint32_t CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t node, uint32_t flags) {
  Device d;
  if (!lookup(node, &d)) return 0x0D;
  *problem = d.problem;
  *status = (d.service[0] && !d.problem ? 0x8 : 0) | (d.problem ? 0x400 : 0);
  return 0;
}
