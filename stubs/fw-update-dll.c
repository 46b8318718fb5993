/*
 * Stand-in for the card maker's native library fw-update-dll.dll, a device library that reads and
 * flashes CFexpress cards. It lets FirmwareUpdater run under Mono on Linux; the test project builds
 * it with gcc and embeds it in place of the maker's DLL. It exports only what FirmwareUpdater calls.
 *
 * The cards are simulated by a text file that the environment variable FWU_CARDS_FILE names: one
 * card a line (at most 255 characters), the card's index being the line's number counted from 0.
 * The fields are separated by ';':
 *   serial;firmware;latest firmware;model;status;form factor;upgrades;downgrades;latest;incomplete;capacity
 * status is a FirmwareUpdateStatus number (0 DiskNotSupported, 1 NoCompatibleImagesFound,
 * 2 CompatibleImagesFound, 3 DiskInRomMode), form factor 0 TypeA or 1 TypeB, the flags 0 or 1 and
 * the capacity in bytes, for example:
 *   SN0001;1.0;1.1;CFexpress Card;2;1;1;0;0;0;512000000000
 * A line that cannot be read is a card whose info cannot be read. An update rewrites the card's line.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_CARDS 64
#define LINE_SIZE 256
#define FIELDS 11
#define COMPATIBLE_IMAGES_FOUND 2

typedef void (*count_changed_t)(unsigned int count);
typedef void (*status_t)(const char *message);
typedef void (*finished_t)(int success);

struct card
{
    char serial[21];
    char firmware[9];
    char latest_firmware[9];
    char model[41];
    int status, form_factor, upgrades, downgrades, latest, incomplete;
    unsigned long long capacity;
};

struct update
{
    unsigned int index;
    struct card card;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static count_changed_t count_changed;
static status_t status_changed;
static finished_t update_finished;
static pthread_t monitor_thread;
static int monitor_running, monitor_stop;

/* Reads the cards' file into lines; a missing file holds no cards. Returns the number of lines. */
static unsigned int load(char lines[MAX_CARDS][LINE_SIZE])
{
    const char *path = getenv("FWU_CARDS_FILE");
    FILE *file = path ? fopen(path, "r") : NULL;
    unsigned int count = 0;
    if (!file)
    {
        return 0;
    }
    while (count < MAX_CARDS && fgets(lines[count], LINE_SIZE, file))
    {
        lines[count][strcspn(lines[count], "\r\n")] = '\0';
        count++;
    }
    fclose(file);
    return count;
}

static int copy_field(char *target, size_t size, const char *field)
{
    if (strlen(field) >= size)
    {
        return 0;
    }
    strcpy(target, field);
    return 1;
}

static int parse(const char *line, struct card *card)
{
    char copy[LINE_SIZE];
    char *fields[FIELDS];
    char *end;
    int *numbers[] = { &card->status, &card->form_factor, &card->upgrades, &card->downgrades,
                       &card->latest, &card->incomplete };
    int count = 1, i;

    strcpy(copy, line);
    fields[0] = copy;
    for (char *p = copy; *p; p++)
    {
        if (*p == ';')
        {
            if (count == FIELDS)
            {
                return 0;
            }
            *p = '\0';
            fields[count++] = p + 1;
        }
    }
    if (count != FIELDS
        || !copy_field(card->serial, sizeof card->serial, fields[0])
        || !copy_field(card->firmware, sizeof card->firmware, fields[1])
        || !copy_field(card->latest_firmware, sizeof card->latest_firmware, fields[2])
        || !copy_field(card->model, sizeof card->model, fields[3]))
    {
        return 0;
    }
    for (i = 0; i < 6; i++)
    {
        *numbers[i] = (int)strtol(fields[4 + i], &end, 10);
        if (end == fields[4 + i] || *end)
        {
            return 0;
        }
    }
    card->capacity = strtoull(fields[10], &end, 10);
    return end != fields[10] && !*end;
}

static int read_card(unsigned int index, struct card *card)
{
    char lines[MAX_CARDS][LINE_SIZE];
    return index < load(lines) && parse(lines[index], card);
}

/* Replaces the card's line; the file is written beside and renamed, so readers never see half of it. */
static int write_card(unsigned int index, const struct card *card)
{
    char lines[MAX_CARDS][LINE_SIZE];
    char temp[4096];
    unsigned int count = load(lines), i;
    const char *path = getenv("FWU_CARDS_FILE");
    FILE *file;
    int ok;

    if (index >= count || snprintf(temp, sizeof temp, "%s.tmp", path) >= (int)sizeof temp)
    {
        return 0;
    }
    snprintf(lines[index], LINE_SIZE, "%s;%s;%s;%s;%d;%d;%d;%d;%d;%d;%llu", card->serial, card->firmware,
             card->latest_firmware, card->model, card->status, card->form_factor, card->upgrades,
             card->downgrades, card->latest, card->incomplete, card->capacity);
    file = fopen(temp, "w");
    if (!file)
    {
        return 0;
    }
    ok = 1;
    for (i = 0; i < count; i++)
    {
        ok = fprintf(file, "%s\n", lines[i]) > 0 && ok;
    }
    ok = fclose(file) == 0 && ok;
    return ok && rename(temp, path) == 0;
}

static void report_status(const char *message)
{
    pthread_mutex_lock(&lock);
    status_t callback = status_changed;
    pthread_mutex_unlock(&lock);
    if (callback)
    {
        callback(message);
    }
}

unsigned int fwu_get_disk_count(void)
{
    char lines[MAX_CARDS][LINE_SIZE];
    return load(lines);
}

int fwu_get_disk_info(unsigned int index, char *serial, char *firmware, char *latest_firmware, char *model,
                      int *status, int *form_factor, int *upgrades, int *downgrades, int *latest,
                      int *incomplete, unsigned long long *capacity)
{
    struct card card;
    if (!read_card(index, &card))
    {
        return 0;
    }
    strcpy(serial, card.serial);
    strcpy(firmware, card.firmware);
    strcpy(latest_firmware, card.latest_firmware);
    strcpy(model, card.model);
    *status = card.status;
    *form_factor = card.form_factor;
    *upgrades = card.upgrades;
    *downgrades = card.downgrades;
    *latest = card.latest;
    *incomplete = card.incomplete;
    *capacity = card.capacity;
    return 1;
}

/* Re-reads the count every 100 ms and reports each change; the first reading is a change from 0. */
static void *monitor(void *unused)
{
    struct timespec pause = { 0, 100 * 1000 * 1000 };
    unsigned int last = 0;
    (void)unused;
    for (;;)
    {
        pthread_mutex_lock(&lock);
        int stop = monitor_stop;
        count_changed_t callback = count_changed;
        pthread_mutex_unlock(&lock);
        if (stop)
        {
            return NULL;
        }
        unsigned int count = fwu_get_disk_count();
        if (count != last)
        {
            last = count;
            if (callback)
            {
                callback(count);
            }
        }
        nanosleep(&pause, NULL);
    }
}

int fwu_start_disk_monitor(void)
{
    if (monitor_running)
    {
        return 1;
    }
    monitor_stop = 0;
    monitor_running = pthread_create(&monitor_thread, NULL, monitor, NULL) == 0;
    return monitor_running;
}

int fwu_stop_disk_monitor(void)
{
    if (monitor_running)
    {
        pthread_mutex_lock(&lock);
        monitor_stop = 1;
        pthread_mutex_unlock(&lock);
        pthread_join(monitor_thread, NULL);
        monitor_running = 0;
    }
    return 1;
}

void fwu_subscribe_to_disk_count_changed_event(count_changed_t callback)
{
    pthread_mutex_lock(&lock);
    count_changed = callback;
    pthread_mutex_unlock(&lock);
}

void fwu_unsubscribe_from_disk_count_changed_event(void)
{
    fwu_subscribe_to_disk_count_changed_event(NULL);
}

void fwu_subscribe_to_update_status_event(status_t callback)
{
    pthread_mutex_lock(&lock);
    status_changed = callback;
    pthread_mutex_unlock(&lock);
}

void fwu_subscribe_to_update_finished_event(finished_t callback)
{
    pthread_mutex_lock(&lock);
    update_finished = callback;
    pthread_mutex_unlock(&lock);
}

static void *run_update(void *argument)
{
    struct update *update = argument;
    struct card *card = &update->card;
    char message[128];
    int ok;

    snprintf(message, sizeof message, "Updating %s from firmware %s to %s", card->serial, card->firmware,
             card->latest_firmware);
    report_status(message);
    strcpy(card->firmware, card->latest_firmware);
    card->latest = 1;
    card->upgrades = card->downgrades = card->incomplete = 0;
    report_status("Writing the firmware image");
    ok = write_card(update->index, card);
    report_status(ok ? "Firmware image written" : "Writing the firmware image failed");

    pthread_mutex_lock(&lock);
    finished_t callback = update_finished;
    pthread_mutex_unlock(&lock);
    if (callback)
    {
        callback(ok);
    }
    free(update);
    return NULL;
}

/* Starts an update of a card with a compatible image on a thread of its own. */
int fwu_do_update(unsigned int index)
{
    struct update *update = malloc(sizeof *update);
    pthread_t thread;

    if (!update || !read_card(index, &update->card) || update->card.status != COMPATIBLE_IMAGES_FOUND)
    {
        free(update);
        return 0;
    }
    update->index = index;
    if (pthread_create(&thread, NULL, run_update, update) != 0)
    {
        free(update);
        return 0;
    }
    pthread_detach(thread);
    return 1;
}
