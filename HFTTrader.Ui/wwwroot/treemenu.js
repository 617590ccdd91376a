// Account tree context menu (TradingAccountTree.razor.cs): Esc, a scroll outside the menu, a resize or
// leaving the window closes an open menu through .NET CloseMenuFromJs. Outside clicks hit the menu's scrim.
let ref = null;

function close(e) {
    if (!ref || !document.querySelector('.tree-menu:not(.dd-menu)')) return;
    if (e.type === 'keydown' && e.key !== 'Escape') return;
    if (e.type === 'scroll' && e.target instanceof Element && e.target.closest('.tree-menu')) return;
    ref.invokeMethodAsync('CloseMenuFromJs').catch(() => { });
}

export function watch(dotnetRef) {
    unwatch();
    ref = dotnetRef;
    document.addEventListener('keydown', close, true);
    document.addEventListener('scroll', close, true);
    addEventListener('resize', close);
    addEventListener('blur', close);
}

export function unwatch() {
    document.removeEventListener('keydown', close, true);
    document.removeEventListener('scroll', close, true);
    removeEventListener('resize', close);
    removeEventListener('blur', close);
    ref = null;
}

export function focusRename(el) {
    el?.focus();
    el?.select();
}
