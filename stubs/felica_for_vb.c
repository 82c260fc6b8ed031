/* felica_for_vb.dll とリーダーの代替品 (Windows 以外)
 * 環境変数 FELICA_READER: 未設定 = リーダーなし、空 = カードなし、
 * それ以外 = カードの IDm (16桁の16進数) と続けて PMm (任意) */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

struct system_codes { unsigned char *system_code; unsigned char time_slot; };
struct card_information { unsigned char *idm; unsigned char *pmm; };

unsigned char initialize_library(void) { return 1; }
unsigned char dispose_library(void) { return 1; }
unsigned char open_reader_writer_auto(void) { return getenv("FELICA_READER") != NULL; }
unsigned char close_reader_writer(void) { return 1; }

static int read_hex(const char *text, unsigned char *buffer)
{
    int i;
    for (i = 0; i < 8; i++)
        if (sscanf(text + i * 2, "%2hhx", &buffer[i]) != 1) return 0;
    return 1;
}

unsigned char polling_and_get_card_information(struct system_codes *polling, unsigned char *number_of_cards, struct card_information *card_information)
{
    const char *card = getenv("FELICA_READER");
    unsigned char idm[8];
    *number_of_cards = 0;
    if (card == NULL || !read_hex(card, idm)) return 0;
    memcpy(card_information->idm, idm, 8);
    read_hex(card + 16, card_information->pmm);
    *number_of_cards = 1;
    return 1;
}
