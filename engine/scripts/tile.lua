-- Turns the engine's own mouse bindings (section "valviria-mouse" in input.conf) on at start, and off
-- when the program sends "script-message valviria-tile-mode yes": in a tile the host's input window
-- takes the mouse, so the engine must not act on it as well. "no" turns them back on.
local function set_tile_mode(value)
    if value == "yes" then
        mp.input_disable_section("valviria-mouse")
    else
        mp.input_enable_section("valviria-mouse", "allow-hide-cursor")
    end
end

set_tile_mode("no")
mp.register_script_message("valviria-tile-mode", set_tile_mode)
