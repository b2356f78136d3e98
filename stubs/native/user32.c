/* Stand-in for USER32.dll (GetSystemMenu, AppendMenuW): Mono has no USER32. Each window gets
 * one system menu, kept here in memory, to which AppendMenuW adds items. */
#include <stdint.h>
#include <stdlib.h>

typedef struct MenuItem {
    uint32_t flags;
    uintptr_t id;
    uint16_t text[64];
} MenuItem;

typedef struct Menu {
    void *window;
    int count;
    MenuItem items[32];
    struct Menu *next;
} Menu;

static Menu *menus;

/* With revert nonzero the menu goes back to its default (empty) state and no handle is returned. */
Menu *GetSystemMenu(void *window, int revert)
{
    Menu *menu;
    for (menu = menus; menu != NULL && menu->window != window; menu = menu->next)
        ;
    if (menu == NULL) {
        menu = calloc(1, sizeof(Menu));
        menu->window = window;
        menu->next = menus;
        menus = menu;
    }
    if (revert) {
        menu->count = 0;
        return NULL;
    }
    return menu;
}

/* Returns 0 when there is no menu or it is full. */
int AppendMenuW(Menu *menu, uint32_t flags, uintptr_t id, const uint16_t *text)
{
    MenuItem *item;
    int n;
    if (menu == NULL || menu->count == 32)
        return 0;
    item = &menu->items[menu->count++];
    item->flags = flags;
    item->id = id;
    for (n = 0; text != NULL && text[n] != 0 && n < 63; n++)
        item->text[n] = text[n];
    item->text[n] = 0;
    return 1;
}
