/*
 * Stand-in for the Windows Credential Manager calls in advapi32 (CredReadW, CredWriteW,
 * CredDeleteW, CredFree), so CredentialStore runs on Linux. Generic credentials are kept in
 * this process's memory only, keyed by target and type; nothing reaches a disk or a keyring.
 * The struct follows the 64-bit CREDENTIALW layout that CredentialStore marshals, with
 * UTF-16 strings.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar;

typedef struct {
    uint32_t Flags;
    uint32_t Type;
    wchar *TargetName;
    wchar *Comment;
    int64_t LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    wchar *TargetAlias;
    wchar *UserName;
} Credential;

typedef struct Entry {
    struct Entry *next;
    Credential *credential; /* laid out as CredRead hands it back */
} Entry;

static Entry *entries;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static size_t wlen(const wchar *s) {
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

static int wequal(const wchar *a, const wchar *b) {
    size_t n = wlen(a);
    return n == wlen(b) && memcmp(a, b, n * sizeof(wchar)) == 0;
}

/* One block holding the struct, its strings and its blob, so CredFree releases it whole. */
static Credential *copy(const Credential *c) {
    size_t target = wlen(c->TargetName) + 1, comment = wlen(c->Comment) + 1, user = wlen(c->UserName) + 1;
    size_t size = sizeof(Credential) + (target + comment + user) * sizeof(wchar) + c->CredentialBlobSize;
    Credential *out = calloc(1, size);
    if (!out) return NULL;
    *out = *c;
    wchar *text = (wchar *)(out + 1);
    out->TargetName = text;
    memcpy(text, c->TargetName, (target - 1) * sizeof(wchar));
    text += target;
    out->Comment = c->Comment ? text : NULL;
    if (c->Comment) memcpy(text, c->Comment, (comment - 1) * sizeof(wchar));
    text += comment;
    out->UserName = c->UserName ? text : NULL;
    if (c->UserName) memcpy(text, c->UserName, (user - 1) * sizeof(wchar));
    text += user;
    out->CredentialBlob = c->CredentialBlobSize ? (uint8_t *)text : NULL;
    if (c->CredentialBlobSize) memcpy(text, c->CredentialBlob, c->CredentialBlobSize);
    out->TargetAlias = NULL;
    out->Attributes = NULL;
    out->AttributeCount = 0;
    return out;
}

static Entry **find(const wchar *target, uint32_t type) {
    Entry **at = &entries;
    while (*at && !((*at)->credential->Type == type && wequal((*at)->credential->TargetName, target)))
        at = &(*at)->next;
    return at;
}

int CredWriteW(const Credential *credential, uint32_t flags) {
    (void)flags;
    if (!credential || !credential->TargetName) return 0;
    Credential *stored = copy(credential);
    if (!stored) return 0;
    pthread_mutex_lock(&lock);
    Entry **at = find(credential->TargetName, credential->Type);
    if (*at) {
        free((*at)->credential);
        (*at)->credential = stored;
    } else {
        Entry *entry = malloc(sizeof(Entry));
        if (!entry) { pthread_mutex_unlock(&lock); free(stored); return 0; }
        entry->next = NULL;
        entry->credential = stored;
        *at = entry;
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

int CredReadW(const wchar *target, uint32_t type, uint32_t flags, Credential **credential) {
    (void)flags;
    *credential = NULL;
    pthread_mutex_lock(&lock);
    Entry **at = find(target, type);
    if (*at) *credential = copy((*at)->credential);
    pthread_mutex_unlock(&lock);
    return *credential != NULL;
}

int CredDeleteW(const wchar *target, uint32_t type, uint32_t flags) {
    (void)flags;
    pthread_mutex_lock(&lock);
    Entry **at = find(target, type);
    Entry *gone = *at;
    if (gone) {
        *at = gone->next;
        free(gone->credential);
        free(gone);
    }
    pthread_mutex_unlock(&lock);
    return gone != NULL;
}

void CredFree(void *buffer) {
    free(buffer);
}
