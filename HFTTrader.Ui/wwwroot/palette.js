// Command palette keys (CommandPalette.razor.cs): Ctrl/Cmd+K anywhere; while the palette is open its
// navigation keys; otherwise "?" and Esc outside text fields. Each goes to .NET OnKey.
let ref = null, open = false;

const editable = t => t instanceof Element && (t.isContentEditable || /^(INPUT|TEXTAREA|SELECT)$/.test(t.tagName));

function onKey(e) {
    const mod = e.ctrlKey || e.metaKey, inField = editable(e.target);
    if (mod && e.key.toLowerCase() === 'k') e.preventDefault();
    else if (open && ['Escape', 'ArrowDown', 'ArrowUp', 'Enter'].includes(e.key)) e.preventDefault();
    else if (open || mod || inField || (e.key !== '?' && e.key !== 'Escape')) return;
    ref?.invokeMethodAsync('OnKey', e.key, e.ctrlKey, e.metaKey, e.altKey, e.shiftKey, inField).catch(() => { });
}

export function init(dotnetRef) {
    dispose();
    ref = dotnetRef;
    document.addEventListener('keydown', onKey, true);
}

export function setPaletteOpen(value) { open = value; }

export function dispose() {
    document.removeEventListener('keydown', onKey, true);
    ref = null; open = false;
}
