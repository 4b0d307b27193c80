/* Stand-in for the vendor's quantum key soft module (native library "qss"), which can't be had
 * here. It contacts no server: keys are random 32-byte values kept as files in a store under the
 * root folder given at open, so every account of the same installation reaches them. A key is
 * handed only to the peer account named when it was made; every failure is a non-zero status. */
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>
#include <sys/stat.h>
#include <unistd.h>

#define BAD_ARGUMENT 0x00A00001
#define NO_KEY 0x00A00002
#define STORE_FAILED 0x00A00003

typedef struct { char store[4096]; char account[51]; } session_t;

static int printable(const char *s, size_t max)
{
    size_t n = s ? strlen(s) : 0;
    if (n == 0 || n > max) return 0;
    for (; *s; s++) if (*s < '!' || *s > '~') return 0;
    return 1;
}

int qss_open(const char *root, const char *account, const char *org_code, const char *org_key,
             const char *auth_code, const char *app_id, const char *qdns_url, session_t **session)
{
    const char *given[] = { org_code, org_key, auth_code, app_id, qdns_url };
    *session = NULL;
    if (!root || !*root || !printable(account, 50)) return BAD_ARGUMENT;
    for (int i = 0; i < 5; i++) if (!given[i] || !*given[i]) return BAD_ARGUMENT;
    session_t *s = calloc(1, sizeof *s);
    if (!s) return STORE_FAILED;
    snprintf(s->store, sizeof s->store, "%s/qss-store", root);
    if (mkdir(s->store, 0700) != 0 && errno != EEXIST) { free(s); return STORE_FAILED; }
    strcpy(s->account, account);
    *session = s;
    return 0;
}

/* Each key is one file named by its id: the peer account on the first line, then the key. */
int qss_create(session_t *s, const char *peer, char key_id[129], unsigned char key[32])
{
    unsigned char raw[16];
    char path[4300];
    if (!s || !printable(peer, 50)) return BAD_ARGUMENT;
    if (getrandom(raw, sizeof raw, 0) != sizeof raw || getrandom(key, 32, 0) != 32) return STORE_FAILED;
    for (int i = 0; i < 16; i++) sprintf(key_id + i * 2, "%02x", raw[i]);
    snprintf(path, sizeof path, "%s/%s", s->store, key_id);
    int fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600);
    if (fd < 0) return STORE_FAILED;
    int ok = dprintf(fd, "%s\n", peer) > 0 && write(fd, key, 32) == 32;
    if (close(fd) != 0 || !ok) { unlink(path); return STORE_FAILED; }
    return 0;
}

int qss_query(session_t *s, const char *key_id, unsigned char key[32])
{
    char path[4300], peer[52];
    if (!s || !printable(key_id, 128) || strchr(key_id, '/') || key_id[0] == '.') return BAD_ARGUMENT;
    snprintf(path, sizeof path, "%s/%s", s->store, key_id);
    FILE *f = fopen(path, "rb");
    if (!f) return NO_KEY;
    int ok = fgets(peer, sizeof peer, f) && fread(key, 1, 32, f) == 32;
    fclose(f);
    peer[strcspn(peer, "\n")] = 0;
    if (!ok || strcmp(peer, s->account) != 0) { memset(key, 0, 32); return NO_KEY; }
    return 0;
}

int qss_close(session_t *s)
{
    if (!s) return BAD_ARGUMENT;
    free(s);
    return 0;
}
