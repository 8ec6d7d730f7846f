// Stands in for the uWebKit plugin: a query a page's script sends to the game. Nothing in the game
// answers one, so it carries nothing.
public class UWKWebQuery
{
}
